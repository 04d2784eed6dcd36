/*
 * Yields each defined Details value other than None whose bits are all set in the given
 * combination.
 */
using System;
using System.Collections.Generic;

namespace Dazzle.ResourceProvider
{
	public static class DetailsEx
	{
		public static IEnumerable<Details> Flags(this Details details)
		{
			foreach (Details value in Enum.GetValues(typeof(Details)))
			{
				if (value != Details.None && (details | value) == details)
				{
					yield return value;
				}
			}
		}
	}
}
