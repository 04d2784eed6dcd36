/*
 * Outcomes a launch attempt can report, marked serializable.
 */
using System;

namespace Dazzle.LaunchUtils
{
	[Serializable]
	public enum LaunchResult
	{
		Success,
		MissingSoftware,
		CouldNotFindStore,
		CouldNotContactStore,
		NoCredentials,
		Error,
		Cancelled,
		NotDownloaded,
		CertificateError,
	}
}
