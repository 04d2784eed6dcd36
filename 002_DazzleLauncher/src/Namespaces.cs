// Namespaces that Program.cs imports and uses nothing from in this program; declared so that the imports resolve.
namespace Dazzle.Custom { }
namespace Dazzle.Launcher.UI { }
