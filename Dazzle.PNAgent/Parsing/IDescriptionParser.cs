namespace Dazzle.PNAgent.Parsing
{
    /// <summary>
    /// Interface for PNAgent application description parsing.
    /// </summary>
    public interface IDescriptionParser
    {
        /// <summary>
        /// Parses a PNAgent application description.
        /// </summary>
        /// <param name="rawDescription">The raw application description to parse.</param>
        /// <returns>A parsed version of the application description.</returns>
        ParsedDescription ParseDescription(string rawDescription);
    }
}
