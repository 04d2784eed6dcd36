using System;

namespace Dazzle.ResourceProvider
{
	/// <summary>The parts of a resource fetched from its store one by one (the same bits as the stores' own detail flags).</summary>
	[Flags]
	public enum Details : uint
	{
		None = 0,
		Image16 = 0x2,
		Image32 = 0x4,
		Image48 = 0x8,
		Image256 = 0x10
	}
}
