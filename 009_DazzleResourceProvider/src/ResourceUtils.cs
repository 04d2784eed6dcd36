namespace Dazzle.ResourceProvider
{
	/// <summary>Resource ids: providerId@@idWithinProvider.</summary>
	public static class ResourceUtils
	{
		private const string Separator = "@@";

		public static string RIDFromParts(string providerId, string idWithinProvider)
		{
			return providerId + Separator + idWithinProvider;
		}

		public static string ProviderIdFromRID(string rid)
		{
			return rid.Substring(0, rid.IndexOf(Separator));
		}

		public static string IdWithinProviderFromRID(string rid)
		{
			return rid.Substring(rid.IndexOf(Separator) + Separator.Length);
		}
	}
}
