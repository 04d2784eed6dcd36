/*
 * Acts as the provider for one published-application site. It loads the site's config XML from a
 * cache file or the network into per-logon-method enumeration, launch and reconnect URLs and a set
 * of allowed credential types, then builds NFuse XML requests and parses the XML replies into
 * resources and sessions. Non-smartcard requests all pass through DoRequest, which retries
 * DoRequestOnce after GetCredentials has prompted for and validated new credentials; the smartcard
 * path sends directly through SmartcardSendAndReceiver. The lazily built credential manager in
 * `cred` depends on the URLs and credential types that InitFromConfigURL fills in, so each entry
 * point calls InitFromConfigURL first. HandleError maps server error headers to CommsError or
 * RetryException, which drive the retry and prompt loops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows;
using System.Xml;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Dazzle;
using Dazzle.BaseClassLibrary.Collections.Generic;
using Dazzle.CustomMessageBox;
using Dazzle.DB;
using Dazzle.Install;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Dazzle.PNAgent.Parsing;
using Dazzle.ResourceProvider;
using FastConnectAPISupport;
using Microsoft.Win32;
using Utils = Dazzle.Utils;
using XmlException = System.Xml.XmlException;

namespace Dazzle.PNAgent
{
	public class PNAgentClient : ProviderBase, IRADProvider, IICAProvider
	{
		private string description = "";

		/// <summary>
		/// The default URLs serve password and SSO logons. The _integrated set is used when the
		/// credential manager reports Integrated, and the _smartcard set only on the smartcard
		/// path. InitFromConfigXML rebuilds all of them through SanitizeURI, and each may be null
		/// when the config omits it.
		/// </summary>
		private Uri enumURL_default;

		private Uri launchURL_default;

		private Uri reconnectURL_default;

		private Uri enumURL_integrated;

		private Uri launchURL_integrated;

		private Uri reconnectURL_integrated;

		private Uri enumURL_smartcard;

		private Uri launchURL_smartcard;

		private Uri reconnectURL_smartcard;

		/// <summary>
		/// Passed with changePasswordMethod to the credential manager; the method stays
		/// NotAvailable unless the config's ChangePassword Allow value is always or expired-only.
		/// </summary>
		private Uri changePasswordURL;

		private Dazzle.Credentials.ChangePasswordMethod changePasswordMethod;

		private Uri configURL;

		/// <summary>
		/// Loaded from the serviceRecordId registry value and exposed through ServiceRecordId.
		/// </summary>
		private string StoreId = "";

		/// <summary>
		/// Records where the current config came from; InitFromConfigURL compares it with None and
		/// Network to decide whether to read again, and MergeChanges resets it to None when the
		/// config URL changes.
		/// </summary>
		private PNAgentClient.ConfigMode ReadConfigURL = PNAgentClient.ConfigMode.None;

		/// <summary>
		/// Flags built from the config's LogonMethod entries plus Nontransparent when
		/// Config.AllowPassword is set; None means the cred property never builds a manager.
		/// </summary>
		private Dazzle.Credentials.CredentialType AllowedCredTypes;

		/// <summary>
		/// Friendly name; when it is still null on the first network read of the config, it is
		/// filled from the config URL's host.
		/// </summary>
		private string farmName;

		private string id;

		/// <summary>
		/// Cached credential manager. It is disposed and nulled whenever the URLs, credential types
		/// or config URL change, and the cred property rebuilds it on next use.
		/// </summary>
		private Dazzle.Credentials.ICredManager _cred;

		private bool _enabledByAdmin = true;

		/// <summary>
		/// Null means no user override; it is parsed from the enabledUserOverride registry string.
		/// </summary>
		private bool? _enabledUserOverride;

		private bool allowSavePassword = true;

		private bool allowSSO;

		/// <summary>
		/// Set by InitFromConfigXML when the config lists smartcard_prompt. Nothing in this class
		/// sets it back to false, and while it is true enumeration, launch, details and session
		/// requests bypass DoRequest.
		/// </summary>
		private bool bSmartcardLogon;

		/// <summary>
		/// HandleError reads this header; its value selects retry, app-removed or
		/// credential-failure handling.
		/// </summary>
		private const string dpErrorIdHeader = "DPErrorId";

		private const string retryAfterHeader = "Retry-After";

		private const string retryKeyHeader = "RetryKey";

		/// <summary>
		/// The credential error ids are the keys of _errorLookupTable, built in the static
		/// constructor; the ResourceUnavailable and AppRemoved ids are cases of HandleError's switch.
		/// </summary>
		private const string errorIdBadCredentials = "CharlotteErrorBadCredentials";

		private const string errorIdPasswordExpired = "CharlotteErrorCredentialsMustChange";

		private const string errorIdAccountExpired = "CharlotteErrorCredentialsExpired";

		private const string errorIdAccountLockedOut = "CharlotteErrorAccountLockedOut";

		private const string errorIdAccountDisabled = "CharlotteErrorAccountDisabled";

		private const string errorIdOutsideOfLogonHours = "CharlotteErrorInvalidLogonHours";

		private const string errorIdResourceUnavailable = "ResourceUnavailable";

		private const string errorIdAppRemoved = "AppRemoved";

		/// <summary>
		/// Raised around enumeration when AutoReinstallModifiedApps asks for raw 16-pixel icons,
		/// and cleared before the mandatory pass.
		/// </summary>
		internal bool GettingThumbprint;

		/// <summary>
		/// Maps a site error id to the CredentialsFailure that CommsError carries back to DoRequest
		/// and GetCredentials.
		/// </summary>
		private static readonly Dictionary<string, CredentialsFailure> _errorLookupTable;

		/// <summary>
		/// Last text passed to RefreshServerSuppliedConfig; the same text arriving again is skipped
		/// without being parsed.
		/// </summary>
		private string __lastConfigText;

		private string configuredByAdministrator;

		private const string ctxs_NFUSE_HEADER = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!DOCTYPE NFuseProtocol SYSTEM \"NFuse.dtd\">\n<NFuseProtocol version=\"4.1\">\n";

		private const string ctxs_NFUSE_FOOTER = "</NFuseProtocol>";

		/// <summary>
		/// Maps each single PNADetails flag to the XML fragment that requests it. Every bit set in
		/// the flags handed to DetailsRequestFragment must have an entry here, or the lookup throws
		/// KeyNotFoundException.
		/// </summary>
		private static Dictionary<PNADetails, string> ResourceDetails;

		/// <summary>
		/// Compared case-insensitively in ParseRecommendedModeFromKeywords.
		/// </summary>
		private static readonly IEnumerable<string> recommendedKeywords = new string[2] { "Recommended", "Featured" };

		/// <summary>
		/// Runs the normal enumeration and, when prelaunch is enabled, a second one scoped to
		/// $PRELAUNCH$. The prelaunch results are marked as prelaunch, given a prelaunch ICA launch
		/// string and appended to the first list. A failure in the prelaunch pass is traced and
		/// dropped so the main list still returns; a failure in the first pass propagates to the
		/// caller.
		/// </summary>
		private IList<IResource> EnumResources(bool allowCredUI)
		{
			IList<IResource> list;
			using (Tracer.PNA.Block("PNA Enum {0}", ID))
			{
				PNADetails details = PNADetails.BasicDetails | PNADetails.RadeOfflineMode;
				if (base.Settings.AutoReinstallModifiedApps)
				{
					details |= PNADetails.RawIcon16;
					GettingThumbprint = true;
				}
				if (Config.EnabledDefaultFTAs)
				{
					details |= PNADetails.FileTypes;
				}
				list = EnumResources(details, allowCredUI, isRequestForPreLaunch: false);
				// Unsubscribed resources that offer the ica30 client type get an ICA launch
				// command line, so they can start without a subscription.
				if (Config.SupportUnsubscribedICALaunch)
				{
					foreach (PNAResource resource in list.Cast<PNAResource>())
					{
						if (!resource.State.IsLogicallySubscribed() && resource.clientTypes.Contains("ica30"))
						{
							resource.LaunchCommandLine = XenAppInstaller.GetIcaLaunchString(resource.RID, resource.IdWithinFarm);
						}
					}
				}
				if (Config.PreLaunchIsEnabled)
				{
					try
					{
						IList<IResource> preLaunchResources = EnumResources(details, allowCredUI, isRequestForPreLaunch: true);
						foreach (PNAResource resource in preLaunchResources.Cast<PNAResource>())
						{
							// Outside self-service mode, prelaunch resources are forced to
							// Subscribed instead of the AuthenticationRequired state the parser
							// gave them.
							if (!Config.SelfServiceMode)
							{
								resource.ServerState = ServerSubscriptionState.Subscribed;
							}
							resource.IsPreLaunchResource = true;
							resource.LaunchCommandLine = XenAppInstaller.GetIcaLaunchString(resource.RID, resource.IdWithinFarm, null, isPreLaunchSession: true);
							// Prelaunch items share the returned list with normal items;
							// IsPreLaunchResource is the only thing that tells them apart.
							list.Add(resource);
						}
					}
					catch (Exception exc)
					{
						Tracer.DServices.UninterestingError(exc, "Prelaunch resource enumeration failed and was suppressed");
					}
				}
				GettingThumbprint = false;
				// Every item, prelaunch ones included, is made Mandatory whatever its description
				// keywords said.
				if (base.Settings.TreatAsMandatory)
				{
					foreach (PNAResource resource in list.Cast<PNAResource>())
					{
						resource.Recommended = RecommendedMode.Mandatory;
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Sends one enumeration request and turns every AppData element of every AppDataSet into a
		/// PNAResource, dropping those ProcessXMLReplyForResource fails to parse. An XML error is
		/// traced and stops the parse, so the caller gets whatever was collected before it,
		/// possibly an empty list.
		/// </summary>
		private IList<IResource> EnumResources(PNADetails requiredDetails, bool allowCredUI, bool isRequestForPreLaunch)
		{
			InitFromConfigURL(!allowCredUI);
			// When the enumeration URL is a file URL, prelaunch requests return an empty array
			// without sending anything.
			if (isRequestForPreLaunch && enumURL_default != null && enumURL_default.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
			{
				return new IResource[0];
			}
			string data = "";
			using (Tracer.PNA.Block("PNAgent.DoEnum"))
			{
				// The smartcard path sends its own fixed version 4.6 request with empty credential
				// fields and the first IPv4 address of this host, or an empty address when there
				// is none. Failures are only traced and leave data empty, so LoadXml below throws
				// and the result is an empty list.
				if (bSmartcardLogon)
				{
					string systemIP = "";
					IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
					if (hostEntry != null)
					{
						for (int i = 0; i < hostEntry.AddressList.Length; i++)
						{
							if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
							{
								systemIP = hostEntry.AddressList[i].ToString();
								break;
							}
						}
					}
					string smartcardRequest = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><!DOCTYPE NFuseProtocol SYSTEM \"NFuse.dtd\"><NFuseProtocol version=\"4.6\"><RequestAppData><Scope traverse=\"onelevel\" type=\"PNFolder\">{(isRequestForPreLaunch ? "$PRELAUNCH$" : "")}</Scope><DesiredDetails>permissions</DesiredDetails><DesiredDetails>icon-info</DesiredDetails><DesiredDetails>all</DesiredDetails><ServerType>x</ServerType><ServerType>win32</ServerType><ClientType>ica30</ClientType><ClientType>content</ClientType><Credentials><UserName></UserName><Password encoding=\"ctx1\"></Password><Domain type=\"NT\"></Domain></Credentials><ClientName>{Dns.GetHostName()}</ClientName><LogonMethod>smartcard_prompt</LogonMethod><ClientAddress>{systemIP}</ClientAddress></RequestAppData></NFuseProtocol>";
					StringBuilder stringBuilder = new StringBuilder(smartcardRequest.Length + 1);
					stringBuilder.Append(smartcardRequest);
					try
					{
						Tracer.PNA.Trace("Do Smartcard Enum Apps");
						data = Dazzle.Credentials.CredManager.SmartcardSendAndReceiver(enumURL_smartcard, stringBuilder);
					}
					catch (Exception ex)
					{
						Tracer.PNA.Trace(ex.Message);
					}
				}
				else
				{
					Tracer.PNA.Trace(TraceKind.Detail, "Details: {0}", Utils.FlagEnumToString(typeof(PNADetails), (uint)requiredDetails));
					// Non-smartcard requests are split into a head and a tail so that
					// DoRequestOnce can place a Credentials element between them.
					string request = ctxs_NFUSE_HEADER + "  <RequestAppData>\n" + (isRequestForPreLaunch ? "    <Scope traverse=\"subtree\">$PRELAUNCH$</Scope>\n" : "    <Scope traverse=\"subtree\"/>\n");
					request += DetailsRequestFragment(requiredDetails);
					request += "    <ServerType>all</ServerType>\n    <ClientType>all</ClientType>\n";
					string requestB = "  </RequestAppData>\n" + ctxs_NFUSE_FOOTER;
					using (Tracer.PNA.Block("call DoRequest"))
					{
						data = DoRequest(enumURL_integrated, enumURL_default, request, requestB, allowCredUI, isRequestForPreLaunch);
					}
				}
				// Reached after the smartcard path even when it failed, but skipped when DoRequest
				// throws.
				InvalidateCacheFile();
			}
			if (Config.LogCalls)
			{
				Utils.DumpToFile(Config.AnthemLocalStoreDirectory, "pnagent_enum.log", data);
			}
			List<IResource> list = new List<IResource>();
			XmlDocument xmlDocument = null;
			using (Tracer.PNA.Block("XML handling"))
			{
				try
				{
					xmlDocument = new XmlDocument();
					// Clearing the resolver stops the reply's DOCTYPE from fetching the external
					// NFuse.dtd.
					xmlDocument.XmlResolver = null;
					data = RemoveNonXMLPrefix(data);
					xmlDocument.LoadXml(data);
					Tracer.PNA.Trace("loaded xml");
					foreach (XmlNode dataSetNode in xmlDocument.GetElementsByTagName("AppDataSet"))
					{
						XmlElement appDataSet = (XmlElement)dataSetNode;
						// Read once per AppDataSet with online as the default; every resource in
						// that set inherits the value.
						string radeLicenseType = GetValueFromElement(appDataSet, "RadeLicenseType") ?? "online";
						XmlNodeList appDataElements = appDataSet.GetElementsByTagName("AppData");
						Tracer.PNA.Trace("got applist");
						foreach (XmlNode appDataNode in appDataElements)
						{
							XmlElement e = (XmlElement)appDataNode;
							PNAResource resource = new PNAResource(this);
							resource.RadeLicenseType = radeLicenseType;
							// Resources start as AuthenticationRequired outside self-service mode
							// and as Subscribed inside it.
							if (!Config.SelfServiceMode)
							{
								resource.ServerState = ServerSubscriptionState.AuthenticationRequired;
							}
							else
							{
								resource.ServerState = ServerSubscriptionState.Subscribed;
							}
							if (ProcessXMLReplyForResource(e, resource, requiredDetails))
							{
								list.Add(resource);
							}
						}
					}
					Tracer.PNA.Trace("finished processing reply");
				}
				catch (Exception ex)
				{
					Tracer.PNA.Error(ex, "PNAgentClient XML handling threw exception");
				}
			}
			return list;
		}

		/// <summary>
		/// Remove non xml prefix
		/// </summary>
		private string RemoveNonXMLPrefix(string reply)
		{
			try
			{
				if (reply != null)
				{
					int i;
					for (i = 0; i < reply.Length && reply[i] != '<'; i++)
					{
					}
					if (i != 0)
					{
						reply = reply.Substring(i);
					}
				}
			}
			catch (Exception ex)
			{
				Tracer.PNA.Error(ex, "error removing nonxml prefix (ignored)");
			}
			return reply;
		}

		/// <summary>
		/// Serves only PNAResources this provider created. A LocalResource is refused quietly,
		/// anything else also traces a failed assertion, and both cases return null.
		/// </summary>
		string IRADProvider.GetRadFile(IResource r, bool allowCredUi)
		{
			PNAResource resource = r as PNAResource;
			if (resource == null || resource.Provider != this)
			{
				if (!(r is LocalResource))
				{
					Tracer.PNA.AssertFailed("GetRadFile - not ours");
				}
				return null;
			}
			return ((IRADProvider)this).GetRadFile(resource.IdWithinFarm, allowCredUi);
		}

		/// <summary>
		/// Requests the offline (rade) file for an internal name. The name is XML-escaped, and
		/// DoRequestOnce places credentials between the two halves of the request.
		/// </summary>
		string IRADProvider.GetRadFile(string resourceInName, bool allowCredUI)
		{
			InitFromConfigURL(!allowCredUI);
			string request = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\"[]>\n  <PNAgentResourceRequest>\n  <Resource>" + SecurityElement.Escape(resourceInName) + "</Resource>\n    <ClientType>rade</ClientType>\n";
			string requestB = "    <LogonMethod>prompt</LogonMethod>\n </PNAgentResourceRequest>\n";
			return DoRequest(launchURL_integrated, launchURL_default, request, requestB, allowCredUI, isRequestForPreLaunch: false);
		}

		internal void LaunchMe(PNAResource r)
		{
		}

		/// <summary>
		/// Fetches the ICA launch file for an internal name. On the smartcard path a failure is
		/// only traced and null is returned. The url out value is the smartcard launch URL on the
		/// smartcard path and the default launch URL otherwise.
		/// </summary>
		string IICAProvider.GetICAFile(string InName, string retryKey, bool allowCredUI, out string url, bool isRequestForPreLaunch)
		{
			InitFromConfigURL(!allowCredUI);
			string icaFile = null;
			// A retry key from an earlier ResourceUnavailable reply is echoed back; with a null
			// key the element is left out entirely.
			string retryKeyElement = ((retryKey == null) ? "" : ("<retryKey>" + retryKey + "</retryKey>\n"));
			string request = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\"[]>\n  <PNAgentResourceRequest>\n  <Resource>" + SecurityElement.Escape(InName) + "</Resource>\n    <ClientType>ica30</ClientType>\n";
			string requestB = "   <ICA_Options>\n    <ICA_TemplateFile>default.ica</ICA_TemplateFile>\n  </ICA_Options>\n" + retryKeyElement + " </PNAgentResourceRequest>\n";
			if (bSmartcardLogon)
			{
				string systemIP = "";
				IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
				if (hostEntry != null)
				{
					for (int i = 0; i < hostEntry.AddressList.Length; i++)
					{
						if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
						{
							systemIP = hostEntry.AddressList[i].ToString();
							break;
						}
					}
				}
				string smartcardRequest = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\"><PNAgentResourceRequest><Resource>{SecurityElement.Escape(InName)}</Resource><Credentials><UserName></UserName><Password encoding=\"ctx1\"></Password><Domain type=\"NT\"></Domain></Credentials><ClientName>{Dns.GetHostName()}</ClientName><ClientAddress>{systemIP}</ClientAddress><LogonMethod>smartcard_prompt</LogonMethod><ClientType>ica30</ClientType><ICA_Options><SpecialFolderRedirection><Enabled>false</Enabled></SpecialFolderRedirection></ICA_Options></PNAgentResourceRequest>";
				StringBuilder stringBuilder = new StringBuilder(smartcardRequest.Length + 1);
				stringBuilder.Append(smartcardRequest);
				try
				{
					Tracer.PNA.Trace("Do Smartcard App Launch");
					icaFile = Dazzle.Credentials.CredManager.SmartcardSendAndReceiver(launchURL_smartcard, stringBuilder);
				}
				catch (Exception ex)
				{
					Tracer.PNA.Trace(ex.Message);
				}
			}
			else
			{
				icaFile = DoRequest(launchURL_integrated, launchURL_default, request, requestB, allowCredUI, isRequestForPreLaunch);
			}
			url = (bSmartcardLogon ? launchURL_smartcard.ToString() : launchURL_default.ToString());
			return icaFile;
		}

		/// <summary>
		/// Retries DoRequestOnce while a CommsError asks for new credentials and UI is allowed.
		/// Changed loops for another attempt. Cancelled becomes a CommsError with
		/// CredentialsFailure.None, which GetAvailableSessions reports as Cancelled, and
		/// NoAuthMethods becomes a plain CommsError. Any other status, and any CommsError that asks
		/// for nothing, rethrows the original; other exception types pass straight through.
		/// </summary>
		private string DoRequest(Uri iurl, Uri nurl, string request, string requestB, bool allowCredUI, bool isRequestForPreLaunch)
		{
			// When this setting is on it overrides the caller, so no prompt is shown from here.
			if (Config.DisableInteractiveLogon)
			{
				allowCredUI = false;
			}
			while (true)
			{
				try
				{
					return DoRequestOnce(iurl, nurl, request, requestB, isRequestForPreLaunch);
				}
				catch (CommsError ex)
				{
					if (ex.UpdateCredentialsAndRetry && allowCredUI)
					{
						// The flag brackets the prompt shown through the main state's dispatcher.
						mstate.SecondaryDialogOpen = true;
						CredChangeStatus credChangeStatus = GetCredentials(ex.CredentialsProblem, mstate.Dispatcher);
						mstate.SecondaryDialogOpen = false;
						if (credChangeStatus == CredChangeStatus.NoAuthMethods)
						{
							Tracer.PNA.Error("Store '{0}' is not configued with any allowed authentication methods", FriendlyName);
							throw new CommsError(this, "No available login methods");
						}
						if (credChangeStatus == CredChangeStatus.Changed)
						{
							continue;
						}
						if (credChangeStatus == CredChangeStatus.Cancelled)
						{
							throw new CommsError(this, "Cancelled by user", CredentialsFailure.None);
						}
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Sends a prebuilt body to the launch, enum or reconnect endpoint. requestB is null, so
		/// the body is sent as it is with no Credentials element added. Any other type returns null
		/// without sending.
		/// </summary>
		public string DoRequest(string type, string body, bool allowCredUI)
		{
			InitFromConfigURL(!allowCredUI);
			if (type == "launch")
			{
				return DoRequest(launchURL_integrated, launchURL_default, body, null, allowCredUI, isRequestForPreLaunch: false);
			}
			if (type == "enum")
			{
				return DoRequest(enumURL_integrated, enumURL_default, body, null, allowCredUI, isRequestForPreLaunch: false);
			}
			if (type == "reconnect")
			{
				return DoRequest(reconnectURL_integrated, reconnectURL_default, body, null, allowCredUI, isRequestForPreLaunch: false);
			}
			return null;
		}

		/// <summary>
		/// Chooses the URL from the credential manager's type: Integrated uses the integrated URL,
		/// Nontransparent the default URL, and any other type only with SSO enabled, again using
		/// the default URL. Without a manager or a URL it throws CommsError before sending. The
		/// reply body is returned as text.
		/// </summary>
		private string DoRequestOnce(Uri iurl, Uri nurl, string request, string requestB, bool isRequestForPreLaunch)
		{
			string result = "";
			// Reading the property once keeps one manager for the whole call, including the error
			// handling below.
			Dazzle.Credentials.ICredManager cred = this.cred;
			if (cred == null)
			{
				throw new CommsError(this, "No allowed logon methods");
			}
			Uri uri;
			if (cred.CredentialType == Dazzle.Credentials.CredentialType.Integrated)
			{
				uri = iurl;
			}
			else if (cred.CredentialType == Dazzle.Credentials.CredentialType.Nontransparent)
			{
				uri = nurl;
			}
			else
			{
				// With no usable credential type and SSO not enabled, the failure is reported as
				// InvalidCredentials.
				if (cred.SSOMode != Dazzle.Credentials.SSOMode.Enabled)
				{
					throw new CommsError(this, "No credentials", CredentialsFailure.InvalidCredentials);
				}
				uri = nurl;
				Tracer.PNA.Trace("PNA SSOn functionality being used. Suppressing credential request from user.");
			}
			if (uri == null)
			{
				throw new CommsError(this, "No url");
			}
			try
			{
				// File URLs still pass through the credential manager's ProxyRequest. The
				// Credentials element goes between the two halves, or the single body is used when
				// there is no second half.
				if (uri.Scheme == Uri.UriSchemeFile)
				{
					Dazzle.Credentials.Request proxyRequest = new Dazzle.Credentials.Request(uri.ToString());
					proxyRequest.StringContent = ((requestB == null) ? request : (request + "<Credentials/>\n" + requestB));
					using (TextReader textReader = new StreamReader(new MemoryStream(cred.ProxyRequest(Dazzle.Credentials.CallType.GetData, proxyRequest).Content)))
					{
						result = textReader.ReadToEnd();
					}
				}
				else
				{
					using (IAuthRequestContext authRequestContext = PNAProviderFactory.AuthConnection.CreateRequestContext(uri.ToString(), "PNA", AuthenticationFlags.None))
					{
						// When the sign-in side does not let the request go ahead (Continue), nothing
						// is sent and the empty result is returned.
						if (authRequestContext.Prepare() == AuthenticationResult.Continue)
						{
							Dazzle.Credentials.Request proxyRequest = new Dazzle.Credentials.Request(authRequestContext.GetTranslatedUrl());
							if (requestB == null)
							{
								if (isRequestForPreLaunch)
								{
									// For a single prebuilt body, the prelaunch scope cookie is
									// inserted at the position Utils.IndexOfEnd reports for
									// "<Credentials/>"; a body without that element is sent
									// without the cookie.
									int credentialsEnd = Utils.IndexOfEnd(request, "<Credentials/>");
									if (credentialsEnd != -1)
									{
										request = request.Substring(0, credentialsEnd) + "\n<ClientCookie name='Scope' target=''>$PRELAUNCH$</ClientCookie>" + request.Substring(credentialsEnd);
									}
								}
								proxyRequest.StringContent = request;
							}
							else
							{
								// For split requests the prelaunch cookie goes directly after the
								// inserted Credentials element.
								proxyRequest.StringContent = request + "<Credentials/>\n" + (isRequestForPreLaunch ? " <ClientCookie name='Scope' target=''>$PRELAUNCH$</ClientCookie> " : " ") + requestB;
							}
							using TextReader textReader = new StreamReader(new MemoryStream(cred.ProxyRequest(Dazzle.Credentials.CallType.GetData, proxyRequest).Content));
							result = textReader.ReadToEnd();
						}
					}
				}
				return result;
			}
			catch (WebException ex)
			{
				string errorId = "";
				// HandleError throws its own CommsError or RetryException for every response
				// except ResourceUnavailable without a positive Retry-After. Only that case, carrying
				// its error id, or no response at all, reaches the generic CommsError below.
				if (ex.Response != null)
				{
					HandleError(ex.Response.Headers, cred);
					errorId = ex.Response.Headers[dpErrorIdHeader];
				}
				Tracer.PNA.Error(ex, "DoRequest threw exception");
				throw new CommsError(this, ex.Message, errorId);
			}
			catch (Dazzle.Credentials.PnaSSOnException ex)
			{
				// Uses the headers carried by the SSO exception, and WasNoCredentials selects
				// HandleError's no-SSO-credentials branch.
				HandleError(ex.ErrorHeaders, cred, ex.WasNoCredentials);
				Tracer.PNA.Error(ex, "DoRequest threw exception");
				throw new CommsError(this, ex.Message);
			}
			catch (Exception ex)
			{
				Tracer.PNA.Error(ex, "DoRequest threw exception");
				throw new CommsError(this, ex.Message);
			}
		}

		/// <summary>
		/// Turns the DPErrorId header into an exception. ResourceUnavailable with a positive
		/// integer Retry-After becomes a RetryException carrying the delay and RetryKey; for
		/// example Retry-After: 30 gives a 30-second span. A missing, zero or non-numeric value
		/// leaves the switch, and the method returns normally. AppRemoved becomes a CommsError
		/// flagged WasAppRemoved.
		/// </summary>
		private void HandleError(WebHeaderCollection headers, Dazzle.Credentials.ICredManager creds, bool wasNoCredentialsError = false)
		{
			string errorId = headers[dpErrorIdHeader];
			Tracer.PNA.Trace("DoRequest exception: PNA site errorId is {0}", errorId);
			switch (errorId)
			{
			case errorIdResourceUnavailable:
			{
				if (!int.TryParse(headers[retryAfterHeader], out var retryAfter) || retryAfter <= 0)
				{
					break;
				}
				RetryException ex = new RetryException
				{
					retrySpan = TimeSpan.FromSeconds(retryAfter),
					retryKey = headers[retryKeyHeader]
				};
				Tracer.PNA.Trace("DoRequest exception: {0}", ex.Message);
				throw ex;
			}
			case errorIdAppRemoved:
				throw new CommsError(this, "Application removed", errorId)
				{
					WasAppRemoved = true
				};
			default:
				// A missing SSO credential is handled before the error-id lookup, so it takes
				// precedence over any id. When fallback is configured, SSO is switched off on the
				// manager so the next attempt uses explicit credentials.
				if (wasNoCredentialsError)
				{
					Tracer.PNA.Trace("Got no sso creds error");
					if (creds.SSOMode == Dazzle.Credentials.SSOMode.Enabled && Config.FallbackToExplictOnSSONFailure)
					{
						creds.SSOMode = Dazzle.Credentials.SSOMode.Disabled;
					}
					throw new CommsError(this, "No SSOn credentials", CredentialsFailure.InvalidCredentials);
				}
				// A known id flushes stored credentials, username included, except
				// ValidCredentialsPasswordChangeRequired, which leaves them in place. If the
				// resulting error asks for new credentials, SSO is also switched off when fallback
				// is configured.
				if (!string.IsNullOrEmpty(errorId) && _errorLookupTable.ContainsKey(errorId))
				{
					Tracer.PNA.Trace("Got known error id");
					CredentialsFailure credentialsFailure = _errorLookupTable[errorId];
					if (credentialsFailure != CredentialsFailure.ValidCredentialsPasswordChangeRequired)
					{
						FlushCredentials(false);
					}
					CommsError error = new CommsError(this, "Invalid credentials", credentialsFailure);
					if (error.UpdateCredentialsAndRetry && creds.SSOMode == Dazzle.Credentials.SSOMode.Enabled && Config.FallbackToExplictOnSSONFailure)
					{
						creds.SSOMode = Dazzle.Credentials.SSOMode.Disabled;
					}
					throw error;
				}
				Tracer.PNA.Trace("Default error case");
				// An unknown or empty id ends as a general CommsError carrying the raw id.
				throw new CommsError(this, "General failure", errorId);
			}
		}

		/// <summary>
		/// Cache file named from the provider id; for example id abc gives abc_Config.xml in the
		/// cache directory.
		/// </summary>
		private string ConfigCacheFile => Path.Combine(Config.CacheDirectory, ID + "_Config.xml");

		/// <summary>
		/// With allowCache, the config is read only when nothing has been loaded yet, and the cache
		/// file is tried first. Without it, the config is read from the network unless the current
		/// data already came from there; for example, a call with allowCache false after a cached
		/// load downloads again. Errors are traced and swallowed, leaving the previous settings in
		/// place.
		/// </summary>
		private void InitFromConfigURL(bool allowCache)
		{
			if (configURL == null || !((allowCache && ReadConfigURL == PNAgentClient.ConfigMode.None) || (!allowCache && ReadConfigURL != PNAgentClient.ConfigMode.Network)))
			{
				return;
			}
			using (Tracer.PNA.Block("InitFromConfigXML for {0}", FriendlyName))
			{
				try
				{
					string configXml = null;
					PNAgentClient.ConfigMode mode = PNAgentClient.ConfigMode.None;
					// A failed cache read leaves configXml null, so the code falls through to the
					// network download.
					if (allowCache && File.Exists(ConfigCacheFile))
					{
						try
						{
							configXml = File.ReadAllText(ConfigCacheFile);
							mode = PNAgentClient.ConfigMode.Cached;
						}
						catch (Exception ex)
						{
							Tracer.PNA.Error(ex, "Failed to read PNA Config to file (ignore)");
						}
					}
					if (configXml == null)
					{
						if (farmName == null)
						{
							farmName = configURL.Host;
						}
						// The download is bounded by the short server timeout. A failure lands in
						// the catch below, leaving ReadConfigURL unchanged so the next call tries
						// again.
						configXml = Utils.TimedWebClientDownloadString(configURL, Config.ServerTimeoutShort);
						mode = PNAgentClient.ConfigMode.Network;
					}
					InitFromConfigXML(configXml, mode);
				}
				catch (Exception exc)
				{
					Tracer.PNA.NetworkError(exc, "Error during init");
				}
			}
		}

		/// <summary>
		/// Parses a config document, overwrites the URL, logon, change-password and display
		/// settings, and writes several of them under the provider's registry key. ReadConfigURL is
		/// set, and a network copy cached, only after the whole parse succeeds. Any exception,
		/// including a required element missing for bool.Parse, is traced and returns false,
		/// keeping the fields already overwritten.
		/// </summary>
		internal bool InitFromConfigXML(string xmlString, PNAgentClient.ConfigMode mode)
		{
			try
			{
				if (xmlString != null)
				{
					// Trims text before the first '<'. When there is no '<', IndexOf gives -1,
					// Substring throws, and the catch returns false.
					int xmlStart = xmlString.IndexOf('<');
					if (xmlStart != 0)
					{
						xmlString = xmlString.Substring(xmlStart);
					}
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.XmlResolver = null;
					xmlString = RemoveNonXMLPrefix(xmlString);
					xmlDocument.LoadXml(xmlString);
					// Each URL is optional: a missing element gives null through newUri, and
					// SanitizeURI passes null on.
					enumURL_default = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Enumeration", "Location")));
					launchURL_default = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Resource", "Location")));
					reconnectURL_default = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Reconnect", "Location")));
					enumURL_integrated = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Enumeration", "Integrated_Location")));
					launchURL_integrated = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Resource", "Integrated_Location")));
					reconnectURL_integrated = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Reconnect", "Integrated_Location")));
					enumURL_smartcard = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Enumeration", "Smartcard_Location")));
					launchURL_smartcard = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Resource", "Smartcard_Location")));
					reconnectURL_smartcard = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Reconnect", "Smartcard_Location")));
					changePasswordURL = SanitizeURI(newUri(GetValueFromElement(xmlDocument.DocumentElement, "Request", "Change_Password", "Location")));
					Dazzle.Credentials.CredentialType credentialType = Dazzle.Credentials.CredentialType.None;
					// The Logon element is required, because a null result here throws and fails
					// the parse. Each LogonMethod adds a credential type: prompt adds
					// Nontransparent; sson sets allowSSO and adds Nontransparent unless
					// Logon/EnableKerberos is true; smartcard_prompt turns on smartcard logon and
					// adds SmartCard. Unknown methods add nothing.
					for (XmlNode xmlNode = GetChildByName(xmlDocument.DocumentElement, "Logon").FirstChild; xmlNode != null; xmlNode = xmlNode.NextSibling)
					{
						if (!(xmlNode is XmlElement))
						{
							continue;
						}
						XmlElement xmlElement = xmlNode as XmlElement;
						if (!(xmlElement.Name.ToLower() == "logonmethod"))
						{
							if (xmlElement.Name.Equals("enablesavepassword", StringComparison.OrdinalIgnoreCase))
							{
								try
								{
									// bool.Parse accepts True or False in any letter case; any
									// other text turns password saving off.
									allowSavePassword = bool.Parse(xmlElement.InnerText);
								}
								catch (Exception)
								{
									allowSavePassword = false;
								}
							}
							else
							{
								if (!xmlElement.Name.Equals("EnableSmartcardPromptAutoLogon", StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}
								// A true value maps to LogoffSession unless the element's first
								// attribute is onremove="disconnect"; any other text stores
								// NoAction.
								if (xmlElement.InnerText.ToLower().Equals("true"))
								{
									XmlAttribute xmlAttribute = (XmlAttribute)xmlElement.Attributes.Item(0);
									if (xmlAttribute != null && xmlAttribute.Name == "onremove" && xmlAttribute.Value == "disconnect")
									{
										setSmartcardRemovalAction(PNAgentClient.SmartcardRemovalAction.DisconnectSession);
									}
									else
									{
										setSmartcardRemovalAction(PNAgentClient.SmartcardRemovalAction.LogoffSession);
									}
								}
								else
								{
									setSmartcardRemovalAction(PNAgentClient.SmartcardRemovalAction.NoAction);
								}
							}
							continue;
						}
						string logonMethod = xmlElement.InnerText.ToLower();
						if (!(logonMethod == "prompt"))
						{
							if (logonMethod == "sson")
							{
								allowSSO = true;
								string enableKerberos = GetValueFromElement(xmlDocument.DocumentElement, "Logon", "EnableKerberos");
								if (enableKerberos == null || enableKerberos.ToLower() != "true")
								{
									credentialType |= Dazzle.Credentials.CredentialType.Nontransparent;
								}
							}
							else if (logonMethod == "smartcard_prompt")
							{
								bSmartcardLogon = true;
								credentialType |= Dazzle.Credentials.CredentialType.SmartCard;
							}
						}
						else
						{
							credentialType |= Dazzle.Credentials.CredentialType.Nontransparent;
						}
					}
					// Without both default URLs, the Nontransparent flag from the site's methods
					// is removed, although Config.AllowPassword can still add it back below.
					if (enumURL_default == null || launchURL_default == null)
					{
						Tracer.PNA.Error("enumURL_default/launchURL_default is not configured");
						credentialType &= ~Dazzle.Credentials.CredentialType.Nontransparent;
					}
					AllowedCredTypes = credentialType | (Config.AllowPassword ? Dazzle.Credentials.CredentialType.Nontransparent : Dazzle.Credentials.CredentialType.None);
					Tracer.PNA.Trace("AllowedCredTypes={0} for provider '{1}'", AllowedCredTypes, FriendlyName);
					// None here means no credential manager will be built, so every request fails
					// in DoRequestOnce with a CommsError.
					if (AllowedCredTypes == Dazzle.Credentials.CredentialType.None)
					{
						Tracer.PNA.Error("No allowed credential types for provider '{0}'", FriendlyName);
						Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgNoAuthMethod, FriendlyName, ID, configURL);
					}
					string changeMethod = GetValueFromElement(xmlDocument.DocumentElement, "ChangePassword", "Method");
					if (changeMethod != null)
					{
						changeMethod = changeMethod.ToLower();
					}
					string changeAllow = GetValueFromElement(xmlDocument.DocumentElement, "ChangePassword", "Allow");
					if (changeAllow != null)
					{
						changeAllow = changeAllow.ToLower();
					}
					changePasswordMethod = Dazzle.Credentials.ChangePasswordMethod.NotAvailable;
					// A change method is honoured only when Allow is always or expired-only. For
					// example Allow=never with Method=proxy still gives NotAvailable, and so does
					// an unrecognised Method.
					if (changeAllow == "always" || changeAllow == "expired-only")
					{
						switch (changeMethod)
						{
						case "proxy":
							changePasswordMethod = Dazzle.Credentials.ChangePasswordMethod.Proxy;
							break;
						case "direct-with-fallback":
							changePasswordMethod = Dazzle.Credentials.ChangePasswordMethod.DirectWithFallback;
							break;
						case "direct-only":
							changePasswordMethod = Dazzle.Credentials.ChangePasswordMethod.DirectOnly;
							break;
						}
					}
					Tracer.PNA.Trace("InitFromConfigXML: changePasswordMethod={0}", changePasswordMethod);
					// StartMenuDisplay/Enabled is required. When it is true,
					// PutShortcutsInStartMenu is set under Properties, and a non-empty RootFolder
					// is stored as StartMenuDir after EnsureDirectoryIsNotUnderStartup, which may
					// return it empty.
					bool startMenuEnabled = bool.Parse(GetValueFromElement(xmlDocument.DocumentElement, "FolderDisplay", "StartMenuDisplay", "Enabled"));
					string rootFolder = GetValueFromElement(xmlDocument.DocumentElement, "FolderDisplay", "StartMenuDisplay", "RootFolder");
					if (startMenuEnabled)
					{
						using RegistryKey siteKey = RegistryKeyUnderCU == null ? null : Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, writable: true);
						using RegistryKey propertiesKey = siteKey?.CreateSubKey("Properties");
						if (propertiesKey != null)
						{
							propertiesKey.SetValue("PutShortcutsInStartMenu", "true");
							if (!string.IsNullOrEmpty(rootFolder))
							{
								rootFolder = ProviderSettings.EnsureDirectoryIsNotUnderStartup(rootFolder);
								if (!string.IsNullOrEmpty(rootFolder))
								{
									propertiesKey.SetValue("StartMenuDir", rootFolder);
								}
							}
						}
					}
					else if ((Config.LegacySupport & 1) != 0)
					{
						using RegistryKey propertiesKey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU + "\\properties", writable: true);
						// When display is off and bit 1 of LegacySupport is set, the value is
						// deleted; DeleteValue throws when the value is missing, and that is
						// ignored.
						if (propertiesKey != null)
						{
							try
							{
								propertiesKey.DeleteValue("PutShortcutsInStartMenu");
							}
							catch
							{
							}
						}
					}
					// DesktopDisplay/Enabled is required and sets or removes PutShortcutsOnDesktop
					// in the same way as the Start menu setting.
					if (bool.Parse(GetValueFromElement(xmlDocument.DocumentElement, "FolderDisplay", "DesktopDisplay", "Enabled")))
					{
						using RegistryKey siteKey = RegistryKeyUnderCU == null ? null : Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, writable: true);
						using RegistryKey propertiesKey = siteKey?.CreateSubKey("properties");
						propertiesKey?.SetValue("PutShortcutsOnDesktop", "true");
					}
					else if ((Config.LegacySupport & 1) != 0)
					{
						using RegistryKey propertiesKey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU + "\\properties", writable: true);
						if (propertiesKey != null)
						{
							try
							{
								propertiesKey.DeleteValue("PutShortcutsOnDesktop");
							}
							catch
							{
							}
						}
					}
					StringBuilder primaryStoreId = new StringBuilder(256);
					GetPrimaryStore(primaryStoreId, 256);
					if (primaryStoreId.Length > 0 && primaryStoreId.ToString() == StoreId)
					{
						ServiceRecordId = StoreId;
						WhenToReconnectEnum whenToReconnectEnum = WhenToReconnectEnum.None;
						// All four ReconnectOptions flags must be present, or bool.Parse throws
						// and the parse fails.
						bool logonDisconnected = bool.Parse(GetValueFromElement(xmlDocument.DocumentElement, "ReconnectOptions", "ReconnectFromLogon", "Disconnected"));
						bool logonActive = bool.Parse(GetValueFromElement(xmlDocument.DocumentElement, "ReconnectOptions", "ReconnectFromLogon", "Active"));
						bool buttonDisconnected = bool.Parse(GetValueFromElement(xmlDocument.DocumentElement, "ReconnectOptions", "ReconnectFromButton", "Disconnected"));
						bool buttonActive = bool.Parse(GetValueFromElement(xmlDocument.DocumentElement, "ReconnectOptions", "ReconnectFromButton", "Active"));
						// Logon is set only when both Disconnected and Active are true under
						// ReconnectFromLogon, and UserRequest the same way for
						// ReconnectFromButton. For example, Disconnected true with Active false
						// gives None for that source. The combined flags are stored as a decimal
						// string.
						whenToReconnectEnum = ((!(logonDisconnected && logonActive)) ? WhenToReconnectEnum.None : WhenToReconnectEnum.Logon);
						whenToReconnectEnum |= ((!(buttonDisconnected && buttonActive)) ? WhenToReconnectEnum.None : WhenToReconnectEnum.UserRequest);
						using (RegistryKey siteKey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, writable: true))
						{
							using RegistryKey propertiesKey = siteKey?.CreateSubKey("properties");
							if (propertiesKey != null)
							{
								propertiesKey.SetValue("WSCReconnectMode", ((int)whenToReconnectEnum).ToString());
								Config.RefreshWorkspaceControlReconnectMode();
							}
						}
					}
					// Reloads settings from the Properties key written above, before success is
					// recorded.
					ReInitSettings();
					ReadConfigURL = mode;
					// Only text read as Network is written to the cache file; a copy read from the
					// cache is not written back.
					if (mode == PNAgentClient.ConfigMode.Network)
					{
						try
						{
							File.WriteAllText(ConfigCacheFile, xmlString);
						}
						catch (Exception ex)
						{
							Tracer.PNA.Error(ex, "Failed to write PNA Config to file (ignore)");
						}
					}
					return true;
				}
			}
			catch (Exception exc)
			{
				Tracer.PNA.Error(exc, "Error while reading config.xml");
			}
			return false;
		}

		private Uri SanitizeURI(Uri uri)
		{
			if (uri == null)
			{
				return null;
			}
			string scheme = ((!(configURL.Scheme.ToUpper() == "HTTPS")) ? uri.Scheme : configURL.Scheme);
			return new Uri(scheme + "://" + configURL.Authority + uri.PathAndQuery);
		}

		/// <summary>
		/// Skips text identical to the last text seen. If a config has been loaded before, the new
		/// text is parsed straight into this object. Otherwise it is parsed into a temporary client
		/// that shares only configURL, and UpdateConfig copies across the fields that differ.
		/// </summary>
		private void RefreshServerSuppliedConfig(string config)
		{
			using (Tracer.PNA.Block("RefreshServerSuppliedConfig for {0}", ID))
			{
				try
				{
					if (config != null && __lastConfigText != null && config == __lastConfigText)
					{
						return;
					}
					__lastConfigText = config;
					if (ReadConfigURL != PNAgentClient.ConfigMode.None)
					{
						InitFromConfigXML(config, PNAgentClient.ConfigMode.Network);
						return;
					}
					PNAgentClient newClient = new PNAgentClient(null, null);
					newClient.configURL = configURL;
					newClient.InitFromConfigXML(config, PNAgentClient.ConfigMode.Network);
					UpdateConfig(newClient);
				}
				catch (Exception exc)
				{
					Tracer.PNA.Error(exc, "Exception thrown");
				}
			}
		}

		/// <summary>
		/// Copies only the default and integrated enumeration and launch URLs, the change-password
		/// settings and AllowedCredTypes; reconnect and smartcard URLs and the SSO and
		/// save-password options stay as they are. Any change disposes the cached credential
		/// manager, so the next cred access builds one with the new values.
		/// </summary>
		private void UpdateConfig(PNAgentClient newClient)
		{
			bool changed = false;
			if (AllowedCredTypes != newClient.AllowedCredTypes)
			{
				AllowedCredTypes = newClient.AllowedCredTypes;
				changed = true;
			}
			if (enumURL_default != newClient.enumURL_default)
			{
				enumURL_default = newClient.enumURL_default;
				changed = true;
			}
			if (launchURL_default != newClient.launchURL_default)
			{
				launchURL_default = newClient.launchURL_default;
				changed = true;
			}
			if (enumURL_integrated != newClient.enumURL_integrated)
			{
				enumURL_integrated = newClient.enumURL_integrated;
				changed = true;
			}
			if (launchURL_integrated != newClient.launchURL_integrated)
			{
				launchURL_integrated = newClient.launchURL_integrated;
				changed = true;
			}
			if (changePasswordURL != newClient.changePasswordURL)
			{
				changePasswordURL = newClient.changePasswordURL;
				changed = true;
			}
			if (changePasswordMethod != newClient.changePasswordMethod)
			{
				changePasswordMethod = newClient.changePasswordMethod;
				changed = true;
			}
			if (changed && _cred != null)
			{
				_cred.Dispose();
				_cred = null;
			}
		}

		/// <summary>
		/// Null text gives null; malformed text throws UriFormatException, which fails the whole
		/// config parse.
		/// </summary>
		private static Uri newUri(string text)
		{
			if (text == null)
			{
				return null;
			}
			return new Uri(text);
		}

		/// <summary>
		/// Checks the current credentials by asking for a dummy app name with basic details and
		/// discarding the reply. Rejected credentials surface as the same CommsError any request
		/// would throw, and GetCredentials loops on that. The allowLogin false passed from there
		/// keeps DoRequest from prompting again.
		/// </summary>
		private void ValidateCredentials(bool allowLogin)
		{
			using (Tracer.PNA.Block("ValidateCredentials"))
			{
				InitFromConfigURL(!allowLogin);
				string request = ctxs_NFUSE_HEADER + "  <RequestAppData>\n    <Scope traverse=\"onelevel\"/>\n     <AppName>DummyAppForCredentialValidationOnly</AppName>\n" + DetailsRequestFragment(PNADetails.BasicDetails) + "    <ServerType>all</ServerType>\n    <ClientType>all</ClientType>\n";
				string requestB = "  </RequestAppData>\n" + ctxs_NFUSE_FOOTER;
				Tracer.PNA.Trace("Do http request");
				DoRequest(enumURL_integrated, enumURL_default, request, requestB, allowLogin, isRequestForPreLaunch: false);
			}
		}

		/// <summary>
		/// Returns the cached manager while it reports IsValidFor the default enumeration URL;
		/// otherwise it disposes it and builds a new one from the current config, or leaves null
		/// when AllowedCredTypes is None. Each access first runs InitFromConfigURL with the cache
		/// allowed, so the first use can read the cache file or the network.
		/// </summary>
		private Dazzle.Credentials.ICredManager cred
		{
			get
			{
				InitFromConfigURL(allowCache: true);
				if (_cred != null)
				{
					if (_cred.IsValidFor(enumURL_default))
					{
						return _cred;
					}
					_cred.Dispose();
					_cred = null;
				}
				if (AllowedCredTypes != Dazzle.Credentials.CredentialType.None)
				{
					_cred = Dazzle.Credentials.CredManager.GetForStore(id, farmName, enumURL_default, AllowedCredTypes, Dazzle.Credentials.CallType.GetData, changePasswordMethod, changePasswordURL, allowSavePassword, allowSSO);
				}
				return _cred;
			}
		}

		/// <summary>
		/// Asks again for details of one resource by its internal name and applies only AppData
		/// elements whose InName matches. It returns true even when the request yields nothing or
		/// the XML fails to parse; those errors are only traced.
		/// </summary>
		internal bool GetResourceDetails(PNAResource r, PNADetails requiredDetails, bool allowCredUI)
		{
			InitFromConfigURL(!allowCredUI);
			string data = "";
			using (Tracer.PNA.Block("DoGetDetails r={0} details={1}", this, requiredDetails))
			{
				string request = ctxs_NFUSE_HEADER + "  <RequestAppData>\n    <Scope traverse=\"onelevel\"/>\n     <AppName>" + SecurityElement.Escape(r.IdWithinFarm) + "</AppName>\n";
				request += DetailsRequestFragment(requiredDetails);
				request += "    <ServerType>all</ServerType>\n    <ClientType>all</ClientType>\n";
				string requestB = "  </RequestAppData>\n" + ctxs_NFUSE_FOOTER;
				Tracer.PNA.Trace("Do http request");
				if (bSmartcardLogon)
				{
					// The smartcard request joins both halves around an empty Credentials element
					// and goes to the smartcard enumeration URL.
					string smartcardRequest = request + "<Credentials/>" + requestB;
					StringBuilder stringBuilder = new StringBuilder(smartcardRequest.Length + 1);
					stringBuilder.Append(smartcardRequest);
					try
					{
						Tracer.PNA.Trace("Do smartcard enumeration");
						data = Dazzle.Credentials.CredManager.SmartcardSendAndReceiver(enumURL_smartcard, stringBuilder);
					}
					catch (Exception ex)
					{
						Tracer.PNA.Trace(ex.Message);
					}
				}
				else
				{
					data = DoRequest(enumURL_integrated, enumURL_default, request, requestB, allowCredUI, isRequestForPreLaunch: false);
				}
				InvalidateCacheFile();
			}
			if (Config.LogCalls)
			{
				Utils.DumpToFile(Config.AnthemLocalStoreDirectory, "pnagent_details.log", data);
			}
			Tracer.PNA.Trace("Start XML processing");
			try
			{
				XmlDocument xmlDocument = new XmlDocument
				{
					XmlResolver = null
				};
				data = RemoveNonXMLPrefix(data);
				xmlDocument.LoadXml(data);
				XmlNodeList appDataElements = xmlDocument.GetElementsByTagName("AppData");
				using (Tracer.PNA.Block("Process XML for applications"))
				{
					foreach (object node in appDataElements)
					{
						XmlElement xmlElement = (XmlElement)node;
						if (GetValueFromElement(xmlElement, "InName") == r.IdWithinFarm)
						{
							ProcessXMLReplyForResource(xmlElement, r, requiredDetails);
						}
					}
				}
			}
			catch (Exception exc)
			{
				Tracer.PNA.Error(exc, "XML processing threw exception");
			}
			return true;
		}

		internal PNAgentClient(IGlobalState state, RegistryKey key)
			: base(state, key, Tracer.PNA)
		{
		}

		/// <summary>
		/// Builds a client from a provider's registry key, taking the key's last path segment as
		/// the id. A missing name leaves farmName null until the config host fills it, and a
		/// missing enabledByAdmin defaults to True. An unsupported config URL scheme returns null.
		/// Any exception, including a missing configUrl or a non-boolean enabledByAdmin, is traced
		/// and also returns null.
		/// </summary>
		internal static PNAgentClient LoadPNAgentClient(IGlobalState state, RegistryKey key)
		{
			try
			{
				PNAgentClient client = new PNAgentClient(state, key)
				{
					id = Utils.SubStringAfterLast(key.Name, '\\'),
					configURL = newUri(GetStringValueFromRegistry(key, "configUrl", null)),
					farmName = GetStringValueFromRegistry(key, "name", null),
					_enabledUserOverride = GetStringValueFromRegistry(key, "enabledUserOverride", null).ParseTriState(),
					_enabledByAdmin = bool.Parse(GetStringValueFromRegistry(key, "enabledByAdmin", bool.TrueString)),
					configuredByAdministrator = GetStringValueFromRegistry(key, "ConfiguredByAdministrator", "False"),
					description = GetStringValueFromRegistry(key, "description", ""),
					StoreId = GetStringValueFromRegistry(key, "serviceRecordId", null)
				};
				if (!PNAProviderFactory.ValidScheme(client.configURL.Scheme))
				{
					return null;
				}
				return client;
			}
			catch (Exception exc)
			{
				Tracer.PNA.Error(exc, "While loading provider from key {0}", key);
				return null;
			}
		}

		private static string GetStringValueFromRegistry(RegistryKey parent, string valueName, string defaultResult)
		{
			// Values that are not strings, such as a DWORD, come back as null rather than the
			// default.
			return parent.GetValue(valueName, defaultResult) as string;
		}

		/// <summary>
		/// Writes a new provider record, enabled by admin with an empty user override and
		/// description, then loads it back through LoadPNAgentClient, so an unsupported scheme
		/// still yields null.
		/// </summary>
		internal static PNAgentClient CreatePNAgentClient(IGlobalState state, RegistryKey key, string farmName, Uri configURL, string configuredByAdministrator)
		{
			key.SetValue("name", farmName);
			key.SetValue("type", PNAProviderFactory.PROVIDER_TYPE);
			key.SetValue("configUrl", configURL.ToString());
			key.SetValue("ConfiguredByAdministrator", configuredByAdministrator);
			key.SetValue("enabledByAdmin", bool.TrueString);
			key.SetValue("enabledUserOverride", "");
			key.SetValue("description", "");
			return LoadPNAgentClient(state, key);
		}

		static PNAgentClient()
		{
			_errorLookupTable = new Dictionary<string, CredentialsFailure>
			{
				{
					errorIdBadCredentials,
					CredentialsFailure.InvalidCredentials
				},
				{
					errorIdPasswordExpired,
					CredentialsFailure.ValidCredentialsPasswordChangeRequired
				},
				{
					errorIdAccountExpired,
					CredentialsFailure.ValidCredentialsExpired
				},
				{
					errorIdAccountLockedOut,
					CredentialsFailure.ValidCredentialsAccountLocked
				},
				{
					errorIdAccountDisabled,
					CredentialsFailure.ValidCredentialsAccountDisabled
				},
				{
					errorIdOutsideOfLogonHours,
					CredentialsFailure.ValidCredentialsAccountRestriction
				}
			};
			ResourceDetails = new Dictionary<PNADetails, string>();
			ResourceDetails.Add(PNADetails.None, "");
			ResourceDetails.Add(PNADetails.BasicDetails, "    <DesiredDetails>defaults</DesiredDetails>\n");
			ResourceDetails.Add(PNADetails.AllIcons, "    <DesiredIconData size=\"48\"/>\n    <DesiredIconData size=\"32\"/>\n    <DesiredIconData size=\"16\"/>\n    <DesiredDetails>icon</DesiredDetails>\n");
			ResourceDetails.Add(PNADetails.Icon48, "    <DesiredIconData size=\"48\"/>\n");
			ResourceDetails.Add(PNADetails.Icon32, "    <DesiredIconData size=\"32\"/>\n");
			ResourceDetails.Add(PNADetails.Icon16, "    <DesiredIconData size=\"16\"/>\n");
			ResourceDetails.Add(PNADetails.Icon256, "");
			ResourceDetails.Add(PNADetails.RawIcon48, "    <DesiredIconData size=\"48\"/>\n");
			ResourceDetails.Add(PNADetails.RawIcon32, "    <DesiredIconData size=\"32\"/>\n");
			ResourceDetails.Add(PNADetails.RawIcon16, "    <DesiredIconData size=\"16\"/>\n");
			ResourceDetails.Add(PNADetails.LegacyIcon, "    <DesiredDetails>icon</DesiredDetails>\n");
			ResourceDetails.Add(PNADetails.FileTypes, "    <DesiredDetails>file-type</DesiredDetails>\n");
			ResourceDetails.Add(PNADetails.RadeOfflineMode, "    <DesiredDetails>rade-offline-mode</DesiredDetails>\n");
		}

		/// <summary>
		/// Builds the DesiredDetails fragment one flag at a time, lowest bit first: flags &amp; (flags
		/// - 1) clears the lowest set bit, and XOR with flags isolates it. For example 0b1010 gives
		/// 0b1000 after the AND, the XOR yields 0b0010, and 0b1000 follows on the next pass. Icon32
		/// with RawIcon32 drops the raw flag, while other pairs such as Icon16 with RawIcon16 each add
		/// their own identical size element. Any icon flag adds icon-info first.
		/// </summary>
		private static string DetailsRequestFragment(PNADetails requiredDetails)
		{
			string fragment = "";
			if ((requiredDetails & (PNADetails.Icon32 | PNADetails.RawIcon32)) == (PNADetails.Icon32 | PNADetails.RawIcon32))
			{
				requiredDetails &= ~PNADetails.RawIcon32;
			}
			if ((requiredDetails & (PNADetails.Icon16 | PNADetails.Icon32 | PNADetails.Icon48 | PNADetails.Icon256 | PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48)) != 0)
			{
				fragment += "    <DesiredDetails>icon-info</DesiredDetails>\n";
			}
			uint flags = (uint)requiredDetails;
			while (flags != 0)
			{
				uint lowestFlag = ((flags & (flags - 1)) ^ flags);
				fragment += ResourceDetails[(PNADetails)lowestFlag];
				flags &= ~lowestFlag;
			}
			return fragment;
		}

		/// <summary>
		/// Applies one AppData element to a resource. It returns false when any step throws, for
		/// example a non-numeric IconData size, leaving the resource partly updated; EnumResources
		/// then drops it.
		/// </summary>
		private bool ProcessXMLReplyForResource(XmlElement e, PNAResource r, PNADetails requestedDetails)
		{
			using (Tracer.PNA.Block(TraceKind.Detail, "ProcessXMLReply for {0}", r))
			{
				PNADetails detailsGot = PNADetails.None;
				try
				{
					XmlElement details = GetChildByName(e, "Details");
					XmlElement settings = GetChildByName(details, "Settings");
					// Settings marks a published app or desktop, ContentSettings marks content,
					// and neither leaves the type NotSpecified. The type is set before the details
					// check, so every reply updates it.
					if (settings != null)
					{
						if (settings.GetAttribute("appisdisabled") == "true")
						{
							r.State |= SubscriptionState.SubscribedAppIsDisabled;
						}
						r.ResourceType = ((settings.GetAttribute("appisdesktop") == "true") ? ResourceType.Desktop : ResourceType.PublishedApp);
					}
					else
					{
						settings = GetChildByName(details, "ContentSettings");
						if (settings == null)
						{
							r.ResourceType = ResourceType.NotSpecified;
						}
						else
						{
							r.ResourceType = ResourceType.Content;
						}
					}
					if ((requestedDetails & PNADetails.BasicDetails) == PNADetails.BasicDetails)
					{
						detailsGot |= PNADetails.BasicDetails;
						string inName = GetValueFromElement(e, "InName");
						if (r.IdWithinFarm == null)
						{
							Tracer.PNA.Trace(TraceKind.Detail, "ID={0}", inName);
						}
						r.IdWithinFarm = inName;
						r.set_FriendlyName(GetValueFromElement(e, "FName"));
						bool hasImpliedClientType = false;
						if (settings != null)
						{
							// A Folder value becomes the only published category, an unchanged
							// value is not rewritten, and a missing Folder clears the list.
							string folder = GetValueFromElement(settings, "Folder");
							if (folder == null)
							{
								r.PublishedCategories.Clear();
							}
							else if (r.PublishedCategories.Count == 1)
							{
								if (r.PublishedCategories[0] != folder)
								{
									r.PublishedCategories[0] = folder;
								}
							}
							else
							{
								r.PublishedCategories.Clear();
								r.PublishedCategories.Add(folder);
							}
							// StartmenuFolder takes AppInStartmenu's text, while ShowOnStartmenu
							// comes from that element's value attribute. An AppOnDesktop or
							// AppInStartmenu element without a valid value attribute makes
							// Convert.ToBoolean throw, and the resource is dropped.
							r.set_StartmenuFolder(GetValueFromElement(settings, "AppInStartmenu"));
							XmlElement appOnDesktop = GetChildByName(settings, "AppOnDesktop");
							if (appOnDesktop != null)
							{
								r.set_ShowOnDesktop(Convert.ToBoolean(appOnDesktop.GetAttribute("value")));
							}
							XmlElement appInStartmenu = GetChildByName(settings, "AppInStartmenu");
							if (appInStartmenu != null)
							{
								r.set_ShowOnStartmenu(Convert.ToBoolean(appInStartmenu.GetAttribute("value")));
							}
							ParsedDescription parsedDescription = ParseDescription(GetValueFromElement(settings, "Description"));
							r.set_Description(parsedDescription.CleanedDescription);
							r.Recommended = ParseRecommendedModeFromKeywords(parsedDescription.Keywords);
							r.ObrotroOnlinePromptMode = ParseObrotroOnlinePromptMode(parsedDescription.Properties);
							r.Keywords = parsedDescription.KeywordAndPropertyString;
							r.contentAddress = GetValueFromElement(settings, "ContentAddress");
							// A client type implied by the description keywords takes the place of
							// the reply's ClientType elements; only when there is none are all
							// ClientType children added.
							string impliedClientType = InstallAPI.ImpliedClientTypeFromKeywords(parsedDescription.Keywords);
							if (impliedClientType != null)
							{
								r.AddClientType(impliedClientType);
								hasImpliedClientType = true;
							}
						}
						if (!hasImpliedClientType)
						{
							for (XmlNode xmlNode = e.FirstChild; xmlNode != null; xmlNode = xmlNode.NextSibling)
							{
								if (xmlNode is XmlElement && ((XmlElement)xmlNode).Name == "ClientType")
								{
									r.AddClientType(xmlNode.InnerText);
								}
							}
						}
					}
					string imageUrl = GetValueFromElement(details, "ImageURL");
					// A URL-based image or icon that loads marks all three sizes as received for
					// that kind.
					if (imageUrl != null && r.SetImageFromURL(imageUrl))
					{
						detailsGot = detailsGot | PNADetails.Icon16 | PNADetails.Icon32 | PNADetails.Icon48;
					}
					string icoUrl = GetValueFromElement(details, "IcoURL");
					if (icoUrl != null && r.SetIcoFromURL(icoUrl))
					{
						detailsGot = detailsGot | PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48;
					}
					foreach (XmlElement iconData in e.GetElementsByTagName("IconData"))
					{
						string encodedIcon = iconData.InnerText;
						// size and bpp are required numeric attributes. Sizes other than 16, 32
						// and 48 are still passed to SetIcon but record nothing.
						int size = int.Parse(iconData.GetAttribute("size"));
						int bpp = int.Parse(iconData.GetAttribute("bpp"));
						string format = iconData.GetAttribute("format");
						if (!r.SetIcon(encodedIcon, size, bpp, format))
						{
							continue;
						}
						if (size == 32)
						{
							detailsGot = detailsGot | PNADetails.Icon32 | PNADetails.RawIcon32;
						}
						else if (size == 48)
						{
							detailsGot = detailsGot | PNADetails.Icon48 | PNADetails.RawIcon48;
						}
						else if (size == 16)
						{
							detailsGot = detailsGot | PNADetails.Icon16 | PNADetails.RawIcon16;
						}
					}
					string legacyIcon = GetValueFromElement(e, "Details", "Icon");
					if (legacyIcon != null)
					{
						// The legacy icon is applied only when no 32-pixel icon came from ImageURL
						// or IconData.
						if ((detailsGot & PNADetails.Icon32) == 0)
						{
							r.SetIcon(legacyIcon);
						}
						detailsGot = detailsGot | PNADetails.Icon32 | PNADetails.RawIcon32 | PNADetails.LegacyIcon;
					}
					foreach (XmlElement fileTypeElement in e.GetElementsByTagName("FileType"))
					{
						detailsGot |= PNADetails.FileTypes;
						string name = fileTypeElement.GetAttribute("name");
						string description = GetValueFromElement(fileTypeElement, "Description");
						string parameters = GetValueFromElement(fileTypeElement, "Parameters");
						FileType fileType = new FileType(name, description, parameters);
						foreach (XmlNode extensionNode in fileTypeElement.GetElementsByTagName("FileExtension"))
						{
							fileType.Extensions.Add(new FileExtension(((XmlElement)extensionNode).InnerText));
						}
						r.AddFileType(fileType);
					}
					// RadeOfflineMode is read, with "none" as the default, only when it was
					// requested.
					if ((requestedDetails & PNADetails.RadeOfflineMode) != 0)
					{
						r.RadeOfflineMode = GetValueFromElement(e, "RadeOfflineMode");
						if (r.RadeOfflineMode == null)
						{
							r.RadeOfflineMode = "none";
						}
					}
					r.NoteCheckedOnNetwork(requestedDetails);
					return true;
				}
				catch (Exception exc)
				{
					Tracer.PNA.Error(exc, "Exception parsing resource details {0} ", r);
					return false;
				}
			}
		}

		private static ParsedDescription ParseDescription(string rawDescription)
		{
			return new DescriptionParser().ParseDescription(rawDescription);
		}

		/// <summary>
		/// Mandatory takes precedence over Featured. The mandatory keyword matches
		/// case-sensitively, while Recommended and Featured match in any case. For example
		/// {"Featured", "mandatory"} gives Mandatory, {"featured"} gives Featured, and
		/// {"Mandatory"} alone gives NotRecommended unless TreatAsMandatory is set.
		/// </summary>
		private RecommendedMode ParseRecommendedModeFromKeywords(IEnumerable<string> keywords)
		{
			bool mandatory = base.Settings.TreatAsMandatory || (keywords != null && keywords.Contains("mandatory"));
			bool featured = keywords != null && keywords.ContainsAny(recommendedKeywords, StringComparer.OrdinalIgnoreCase);
			if (mandatory)
			{
				return RecommendedMode.Mandatory;
			}
			if (featured)
			{
				return RecommendedMode.Featured;
			}
			return RecommendedMode.NotRecommended;
		}

		private static ObrotroOnlinePromptMode? ParseObrotroOnlinePromptMode(Properties descriptionFieldProperties)
		{
			// Null properties are passed on as an empty sequence.
			IEnumerable<string> rawValues = ((descriptionFieldProperties == null) ? Enumerable.Empty<string>() : descriptionFieldProperties.GetPropertyValues("ObrotroOnlinePromptMode"));
			return ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(rawValues, Tracer.PNA);
		}

		/// <summary>
		/// Follows a path of direct child element names, case-sensitive, taking the first match at
		/// each level; for example (root, "Request", "Enumeration", "Location") goes down three
		/// levels. It returns null for a null start or for any missing step, and e itself when no
		/// names are given.
		/// </summary>
		internal static XmlElement GetChildByName(XmlElement e, params string[] names)
		{
			if (e == null)
			{
				return null;
			}
			for (int i = 0; i < names.Length; i++)
			{
				bool found = false;
				for (XmlNode xmlNode = e.FirstChild; xmlNode != null; xmlNode = xmlNode.NextSibling)
				{
					if (xmlNode is XmlElement && ((XmlElement)xmlNode).Name == names[i])
					{
						e = (XmlElement)xmlNode;
						found = true;
						break;
					}
				}
				if (!found)
				{
					return null;
				}
			}
			return e;
		}

		private static string GetValueFromElement(XmlElement e, params string[] names)
		{
			e = GetChildByName(e, names);
			if (e == null)
			{
				return null;
			}
			// InnerText joins all descendant text, so an empty element gives the empty string
			// rather than null.
			return e.InnerText;
		}

		public override IProviderFactory Factory => PNAProviderFactory.Static;

		public override string ID => id;

		private void SaveStringToRegistry(string key, string value)
		{
			// Without a registry key the value is not persisted, but the in-memory field has
			// already changed.
			if (RegistryKeyUnderCU == null)
			{
				return;
			}
			using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, writable: true);
			if (registryKey != null)
			{
				registryKey.SetValue(key, value);
			}
		}

		public override string FriendlyName
		{
			get
			{
				return farmName;
			}
			set
			{
				// Persists the new name and raises a notification only when the value actually
				// changes.
				if (farmName != value)
				{
					farmName = value;
					SaveStringToRegistry("name", farmName);
					NotifyPropertyChanged("FriendlyName");
				}
			}
		}

		public override string Description
		{
			get
			{
				return description;
			}
			set
			{
				if (description != value)
				{
					description = value;
					SaveStringToRegistry("description", description);
					NotifyPropertyChanged("Description");
				}
			}
		}

		public override string ConfigURL
		{
			get
			{
				return configURL.ToString();
			}
			set
			{
				// A malformed value throws UriFormatException before anything is saved; the getter
				// throws while configURL is null.
				if (configURL == null || value != configURL.ToString())
				{
					configURL = new Uri(value);
					SaveStringToRegistry("configUrl", configURL.ToString());
					NotifyPropertyChanged("ConfigURL");
				}
			}
		}

		public override string ServiceRecordId
		{
			get
			{
				return StoreId;
			}
			set
			{
				// A new id is persisted and the settings are reloaded from the registry.
				if (value != StoreId)
				{
					StoreId = value;
					SaveStringToRegistry("serviceRecordId", value);
					ReInitSettings();
				}
			}
		}

		public override bool EnabledByAdmin
		{
			get
			{
				return _enabledByAdmin;
			}
			set
			{
				if (_enabledByAdmin != value)
				{
					// A change notification is raised only when the effective base.Enabled flips;
					// it is sampled before and after the change.
					bool enabled = base.Enabled;
					_enabledByAdmin = value;
					SaveStringToRegistry("enabledByAdmin", _enabledByAdmin.ToString());
					if (enabled != base.Enabled)
					{
						NotifyPropertyChanged("Enabled");
					}
				}
			}
		}

		public override bool? EnabledUserOverride
		{
			get
			{
				return _enabledUserOverride;
			}
			set
			{
				// Compares nullable values, so null and false count as different. A null override
				// is persisted as the empty string.
				if (_enabledUserOverride != value)
				{
					bool enabled = base.Enabled;
					_enabledUserOverride = value;
					SaveStringToRegistry("enabledUserOverride", _enabledUserOverride.ToString());
					if (enabled != base.Enabled)
					{
						NotifyPropertyChanged_NoCheck("Enabled");
					}
				}
			}
		}

		public override string ConfiguredByAdministator
		{
			get
			{
				// Returns CLI whenever the install-time configuration matches this name and URL,
				// whatever value is stored.
				if (Config.IsStoreAdminConfiguredAtInstall(FriendlyName, configURL))
				{
					return "CLI";
				}
				return configuredByAdministrator;
			}
			set
			{
				if (value != configuredByAdministrator)
				{
					configuredByAdministrator = value;
					SaveStringToRegistry("ConfiguredByAdministrator", value);
				}
			}
		}

		public bool GotCredentials
		{
			get
			{
				// Accessing cred can trigger a config read and build the credential manager.
				Dazzle.Credentials.ICredManager cred = this.cred;
				if (cred != null && cred.CredentialType != Dazzle.Credentials.CredentialType.None)
				{
					return true;
				}
				return false;
			}
		}

		public override void Reset(bool clearPersistentCaches)
		{
			base.Reset(clearPersistentCaches);
			cred?.ScrubCredentials(true, false);
		}

		/// <summary>
		/// Runs func on the calling thread when there is no dispatcher; otherwise Invoke marshals
		/// it and the result is cast back.
		/// </summary>
		private T ShowUI<T>(IDispatcher dispatcher, Func<T> func)
		{
			if (dispatcher == null)
			{
				return func();
			}
			return (T)dispatcher.Invoke(func);
		}

		private void LoginMessage(IDispatcher dispatcher, string message, MessageBoxImage icon)
		{
			// Shows a topmost OK box and blocks until it is dismissed.
			ShowUI(dispatcher, () => MessageBoxProvider.ShowTopMost(message, MessageBoxButton.OK, icon));
		}

		/// <summary>
		/// Loops prompt, then validate. The first pass shows no failure message because it follows
		/// the original error; later passes show one for the failure ValidateCredentials reported.
		/// A required password change with a change method shows a notice and asks for a new
		/// password; without a method it falls back to a normal prompt. A cancel, or a validation
		/// error that does not ask for credentials, returns Cancelled.
		/// </summary>
		private CredChangeStatus GetCredentials(CredentialsFailure credentialsProblem, IDispatcher dispatcher)
		{
			using (Tracer.PNA.Block("GetCredentials ID={0} credentialsProblem={1}", ID, credentialsProblem))
			{
				if (cred == null)
				{
					return CredChangeStatus.NoAuthMethods;
				}
				CredentialsFailure credentialsFailure = credentialsProblem;
				bool firstPass = true;
				CredChangeStatus credChangeStatus;
				while (true)
				{
					switch (credentialsFailure)
					{
					case CredentialsFailure.NoCredentials:
						credChangeStatus = ShowUI(dispatcher, () => cred.PromptUser());
						break;
					case CredentialsFailure.ValidCredentialsPasswordChangeRequired:
						if (changePasswordMethod == Dazzle.Credentials.ChangePasswordMethod.NotAvailable)
						{
							if (!firstPass)
							{
								LoginMessage(dispatcher, CommonResource.PasswordExpiredChangePasswordNotAllowed, MessageBoxImage.Hand);
							}
							credChangeStatus = ShowUI(dispatcher, () => cred.PromptUser());
						}
						else
						{
							LoginMessage(dispatcher, CommonResource.PasswordExpiredChangePassword, MessageBoxImage.Asterisk);
							credChangeStatus = ShowUI(dispatcher, () => cred.PromptForNewPassword());
						}
						break;
					default:
						if (!firstPass)
						{
							// The resource key is LoginFailed followed by the enum name, for
							// example LoginFailedValidCredentialsAccountLocked; a missing resource
							// falls back to the generic login failure text.
							string message = CommonResource.ResourceManager.GetString("LoginFailed" + credentialsFailure) ?? CommonResource.LoginFailure;
							LoginMessage(dispatcher, message, MessageBoxImage.Hand);
						}
						credChangeStatus = ShowUI(dispatcher, () => cred.PromptUser());
						break;
					}
					firstPass = false;
					if (credChangeStatus == CredChangeStatus.Cancelled)
					{
						break;
					}
					try
					{
						ValidateCredentials(allowLogin: false);
						Tracer.PNA.Trace("User supplied valid credentials");
						return CredChangeStatus.Changed;
					}
					catch (CommsError ex)
					{
						if (!ex.UpdateCredentialsAndRetry)
						{
							Tracer.PNA.Error(ex, "Exception thrown");
							LoginMessage(dispatcher, CommonResource.LoginFailure, MessageBoxImage.Hand);
							return CredChangeStatus.Cancelled;
						}
						credentialsFailure = ex.CredentialsProblem;
						continue;
					}
					catch (Exception exc)
					{
						Tracer.PNA.Error(exc, "Exception thrown");
						LoginMessage(dispatcher, CommonResource.LoginFailure, MessageBoxImage.Hand);
						return CredChangeStatus.Cancelled;
					}
				}
				Tracer.PNA.Trace("User cancelled login");
				return CredChangeStatus.Cancelled;
			}
		}

		public override void FlushCredentials(bool keepUsername)
		{
			Dazzle.Credentials.ICredManager cred = this.cred;
			if (cred != null)
			{
				// Scrubs stored credentials, keeping the username only when asked; nothing happens
				// when no manager can be built.
				cred.ScrubCredentials(true, keepUsername);
			}
		}

		protected override IList<IResource> GetResources(bool allowCredUi)
		{
			return EnumResources(allowCredUi);
		}

		/// <summary>
		/// Adopts the name and config URL from a freshly loaded copy. A new URL resets
		/// ReadConfigURL to None so the next call reads the config again, and any name or URL
		/// change discards the credential manager. The enabled flags go through their setters, so
		/// they persist and notify.
		/// </summary>
		public override IProvider MergeChanges(IProvider newVersion)
		{
			if (newVersion is PNAgentClient)
			{
				PNAgentClient newClient = (PNAgentClient)newVersion;
				bool changed = false;
				if (farmName != newClient.FriendlyName)
				{
					farmName = newClient.FriendlyName;
					NotifyPropertyChanged("FriendlyName");
					changed = true;
				}
				if (newClient.configURL != configURL)
				{
					configURL = newClient.configURL;
					NotifyPropertyChanged("ConfigURL");
					ReadConfigURL = PNAgentClient.ConfigMode.None;
					changed = true;
				}
				EnabledByAdmin = newClient.EnabledByAdmin;
				EnabledUserOverride = newClient.EnabledUserOverride;
				if (changed && _cred != null)
				{
					_cred.Dispose();
					_cred = null;
				}
				return this;
			}
			return base.MergeChanges(newVersion);
		}

		protected override void MergeLocalResource(IResource remote, IResource local)
		{
			if (remote is PNAResource resource)
			{
				if (local is LocalResource)
				{
					resource.RegisterLocalImageFile(((LocalResource)local).RawImageFile);
				}
				// A server app offered for offline use is marked not offline when its local
				// install is not registered as offline-deployable.
				if (resource.SupportsOfflineUse && !Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(local.LocalRegistryKey))
				{
					Tracer.PNA.Trace("Note offline capable server app is marked as not-offline on client");
					resource.SupportsOfflineUse = false;
				}
			}
			base.MergeLocalResource(remote, local);
		}

		protected override void CacheResourceToXml(XmlElement parent, IResource r)
		{
			// Only this provider's own PNAResources are cached; other resources write nothing.
			if (r is PNAResource && r.Provider == this)
			{
				XmlElement xmlElement = Utils.AppendChild(parent, "resource");
				((PNAResource)r).SaveServerStateToXml(xmlElement);
			}
		}

		protected override string CachingFileVersion()
		{
			// The type name, a dash and the executing assembly's version.
			return GetType().Name + "-" + Assembly.GetExecutingAssembly().GetName().Version;
		}

		protected override IResource RestoreResourceFromXml(XmlElement el)
		{
			return new PNAResource(this, el);
		}

		/// <summary>
		/// Requests an ICA file that reconnects one session, identified by host id and session id,
		/// and sends the machine name and the first non-IPv6 address. The url out value is the
		/// smartcard launch URL on the smartcard path and the default launch URL otherwise.
		/// </summary>
		private string GetICAReconnectFile(Session sess, bool allowCredUI, out string url, bool isRequestForPreLaunch)
		{
			InitFromConfigURL(!allowCredUI);
			string icaFile = null;
			string request = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\"[]>\n  <PNAgentResourceRequest>\n  <Resource>" + SecurityElement.Escape(sess.inName) + "</Resource>\n    <ClientType>ica30</ClientType>\n    <HostId type=\"ima-host-id\">" + sess.hostId + "</HostId>    <SessionId>" + sess.Id + "</SessionId>    <ClientName>" + Environment.MachineName + "</ClientName>\n";
			string hostName = Dns.GetHostName();
			string clientAddress = null;
			foreach (IPAddress address in Dns.GetHostEntry(hostName).AddressList)
			{
				// Any address that is not IPv6 is accepted; when there is none, the ClientAddress
				// element is left out.
				if (address.AddressFamily != AddressFamily.InterNetworkV6)
				{
					clientAddress = address.ToString();
					break;
				}
			}
			if (clientAddress != null)
			{
				request = request + "    <ClientAddress>" + clientAddress + "</ClientAddress>\n";
			}
			string requestB = "   <ICA_Options>\n    <ICA_TemplateFile>default.ica</ICA_TemplateFile>\n   </ICA_Options>\n </PNAgentResourceRequest>\n";
			if (bSmartcardLogon)
			{
				string smartcardRequest = request + requestB;
				StringBuilder stringBuilder = new StringBuilder(smartcardRequest.Length + 1);
				stringBuilder.Append(smartcardRequest);
				try
				{
					Tracer.PNA.Trace("Do Smartcard Launch");
					icaFile = Dazzle.Credentials.CredManager.SmartcardSendAndReceiver(launchURL_smartcard, stringBuilder);
				}
				catch (Exception ex)
				{
					Tracer.PNA.Trace(ex.Message);
				}
			}
			else
			{
				icaFile = DoRequest(launchURL_integrated, launchURL_default, request, requestB, allowCredUI, isRequestForPreLaunch);
			}
			// An HTML reply is rejected with a WebException, which ReconnectUserSessions catches
			// and counts as a failed session.
			if (icaFile.StartsWith("<!DOCTYPE html"))
			{
				throw new WebException("Unexpected invalid respose from the server. Content was HTML.");
			}
			url = (bSmartcardLogon ? launchURL_smartcard.ToString() : launchURL_default.ToString());
			using (Tracer.PNA.Block("GetICAReconnectFile"))
			{
				Tracer.PNA.Trace("Reply received ({0} characters)", icaFile.Length);
			}
			return icaFile;
		}

		/// <summary>
		/// Lists sessions and, for each one the passthrough helper allows, fetches a reconnect ICA
		/// file, writes it to a launch file and starts it. Per-session failures are counted and the
		/// loop goes on. The result is SessionFound when any file names internalAppToLookFor, Error
		/// when every listed session failed, and Success otherwise, including an empty list.
		/// Sessions skipped by the passthrough check count toward neither.
		/// </summary>
		public override ReconnectStatus ReconnectUserSessions(bool allowCredUi, string internalAppToLookFor)
		{
			using (Tracer.PNA.Block("ReconnectUserSessions"))
			{
				bool foundApp = false;
				int failures = 0;
				if (!Config.SupportWorkspaceControl)
				{
					Tracer.PNA.Trace("ReconnectUserSessions: Workspace control is not enabled");
					return ReconnectStatus.Error;
				}
				SessionState state = SessionState.All;
				// Without ReconnectAll, only disconnected sessions are requested.
				if (!Config.WorkspaceControlReconnectAll)
				{
					state = SessionState.Disconnected;
					Tracer.PNA.Trace("Reconnecting only disconnected sessions");
				}
				ReconnectStatus status = GetAvailableSessions(allowCredUi, state, out var sessions);
				if (status != ReconnectStatus.Success)
				{
					return status;
				}
				if (Config.FastConnectAPISupportEnabled)
				{
					// Initialised with the full session count, including sessions later skipped.
					FastConnectSupport.InitialiseFcIsReconnectInProgressSessionSupport(sessions.Count);
				}
				Tracer.PNA.Trace("SessionList contains:");
				foreach (Session session in sessions)
				{
					Tracer.PNA.Trace("SessionId = {0}", session.Id);
					Tracer.PNA.Trace("    inName = {0}", session.inName);
					Tracer.PNA.Trace("    hostId = {0}", session.hostId);
					try
					{
						if (!mstate.PassthroughHelper.IsAppLaunchAllowed(session.inName))
						{
							continue;
						}
						string url = "";
						string icaReconnectFile = GetICAReconnectFile(session, allowCredUi, out url, isRequestForPreLaunch: false);
						Dazzle.LaunchUtils.ICALaunchUtils.GenerateLaunchFile(icaReconnectFile, "", "", "", out var icaFileName);
						Dazzle.LaunchUtils.ICALaunchUtils.LaunchViaFile(icaFileName, null, url);
						string internalNameFromICAFileContent = Dazzle.LaunchUtils.ICALaunchUtils.GetInternalNameFromICAFileContent(icaReconnectFile);
						if (!foundApp && internalAppToLookFor != null && internalNameFromICAFileContent != null && internalAppToLookFor == internalNameFromICAFileContent)
						{
							Tracer.PNA.Trace("Found internalApp: {0}", internalAppToLookFor);
							foundApp = true;
						}
					}
					catch (Exception exc)
					{
						Tracer.PNA.Error(exc, "Error launching the ICA file");
						failures++;
					}
				}
				if (foundApp)
				{
					return ReconnectStatus.SessionFound;
				}
				if (failures == sessions.Count && failures > 0)
				{
					return ReconnectStatus.Error;
				}
				return ReconnectStatus.Success;
			}
		}

		public override UserInfo GetUserInfo(bool allowCredUi)
		{
			// The display name comes from the credential manager's user name (null without a
			// manager); the email is always empty.
			return new UserInfo
			{
				DisplayName = cred?.UserName,
				EmailAddress = string.Empty
			};
		}

		/// <summary>
		/// Asks the reconnect endpoint for sessions of the requested kinds; All sends both the
		/// disconnected and active SessionType elements. A CommsError with CredentialsFailure.None,
		/// which DoRequest raises on a user cancel, gives Cancelled; other CommsErrors give Error
		/// with null sessions, and other exceptions propagate. A reply that fails to parse still
		/// returns Success with the sessions collected so far.
		/// </summary>
		public ReconnectStatus GetAvailableSessions(bool allowCredUi, SessionState sessionType, out IList<Session> sessions)
		{
			IList<Session> list = new List<Session>();
			using (Tracer.PNA.Block("GetAvailableSessions"))
			{
				InitFromConfigURL(!allowCredUi);
				string data = "";
				string request = ctxs_NFUSE_HEADER + "  <RequestReconnectSessionData>\n";
				request = request + "    <ClientName>" + Environment.MachineName + "</ClientName>\n";
				string hostName = Dns.GetHostName();
				string clientAddress = null;
				foreach (IPAddress address in Dns.GetHostEntry(hostName).AddressList)
				{
					if (address.AddressFamily != AddressFamily.InterNetworkV6)
					{
						clientAddress = address.ToString();
						break;
					}
				}
				if (clientAddress != null)
				{
					request = request + "    <ClientAddress>" + clientAddress + "</ClientAddress>\n";
				}
				if (sessionType == SessionState.All || sessionType == SessionState.Disconnected)
				{
					request += "    <SessionType>disconnected</SessionType>\n";
				}
				if (sessionType == SessionState.All || sessionType == SessionState.Active)
				{
					request += "    <SessionType>active</SessionType>\n";
				}
				request += "    <ServerType>win32</ServerType>\n";
				string requestB = "  </RequestReconnectSessionData>\n" + ctxs_NFUSE_FOOTER;
				Tracer.PNA.Trace("Do http request");
				try
				{
					if (bSmartcardLogon)
					{
						string smartcardRequest = request + requestB;
						StringBuilder stringBuilder = new StringBuilder(smartcardRequest.Length + 1);
						stringBuilder.Append(smartcardRequest);
						try
						{
							Tracer.PNA.Trace("Do smartcard reconnect");
							data = Dazzle.Credentials.CredManager.SmartcardSendAndReceiver(reconnectURL_smartcard, stringBuilder);
						}
						catch (Exception ex)
						{
							Tracer.PNA.Trace(ex.Message);
						}
					}
					else
					{
						data = DoRequest(reconnectURL_integrated, reconnectURL_default, request, requestB, allowCredUi, isRequestForPreLaunch: false);
					}
				}
				catch (CommsError ex)
				{
					sessions = null;
					if (ex.CredentialsProblem == CredentialsFailure.None)
					{
						return ReconnectStatus.Cancelled;
					}
					return ReconnectStatus.Error;
				}
				using (Tracer.PNA.Block("XML handling"))
				{
					try
					{
						XmlDocument xmlDocument = new XmlDocument();
						xmlDocument.XmlResolver = null;
						data = RemoveNonXMLPrefix(data);
						xmlDocument.LoadXml(data);
						Tracer.PNA.Trace("loaded xml");
						foreach (XmlNode dataSetNode in xmlDocument.GetElementsByTagName("AppDataSet"))
						{
							XmlNodeList appDataElements = ((XmlElement)dataSetNode).GetElementsByTagName("AppData");
							Tracer.PNA.Trace("got AppData");
							foreach (XmlNode appDataNode in appDataElements)
							{
								XmlElement xmlElement = (XmlElement)appDataNode;
								string sessionId = GetValueFromElement(xmlElement, "SessionId");
								string inName = GetValueFromElement(xmlElement, "InName");
								string hostId = GetValueFromElement(xmlElement, "HostId");
								// A missing SessionId, InName or HostId gives null, which this
								// constructor stores unchanged; only the property setters turn
								// null into the empty string.
								list.Add(new Session(sessionId, inName, hostId));
							}
						}
						Tracer.PNA.Trace("finished processing reply");
					}
					catch (Exception exc)
					{
						Tracer.PNA.Error(exc, "PNAgentClient XML handling threw exception");
					}
				}
			}
			sessions = list;
			return ReconnectStatus.Success;
		}

		protected override void ReInitSettings()
		{
			// Reloads settings from the Properties subkey under the provider's registry key.
			config.ReInit(RegistryKeyUnderCU + "\\Properties");
		}

		/// <summary>
		/// Fills the buffer only when Config.RegisteredWithReceiver is set; a failure, or the
		/// unregistered case, is only traced and leaves the buffer unchanged.
		/// </summary>
		internal static void GetPrimaryStore(StringBuilder primaryStoreID, int size)
		{
			if (Config.RegisteredWithReceiver)
			{
				try
				{
					NativeMethods.GetPrimaryStore(primaryStoreID, size);
				}
				catch (Exception exc)
				{
					Tracer.Misc.Error(exc, "Error in AppReceiverShim SSP GetPrimaryStore");
				}
			}
			else
			{
				Tracer.Misc.Error("SSP not registered with Receiver");
			}
		}

		/// <summary>
		/// Stores a DWORD of 1 for disconnect, 0 for no action and 2 otherwise, which is log off;
		/// nothing is written when the provider's key is missing.
		/// </summary>
		private void setSmartcardRemovalAction(SmartcardRemovalAction action)
		{
			using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, writable: true);
			if (registryKey != null)
			{
				int value = action switch
				{
					SmartcardRemovalAction.DisconnectSession => 1, 
					SmartcardRemovalAction.NoAction => 0, 
					_ => 2, 
				};
				registryKey.SetValue("SmartcardRemovalAction", value, RegistryValueKind.DWord);
				Tracer.Misc.Trace("Smartcard removal policy is {0}", action);
				registryKey.Close();
			}
		}

		/// <summary>
		/// Holds the three identifiers of a reconnectable session. The setters turn null into the
		/// empty string, and the parameterless constructor starts all three empty.
		/// </summary>
		public class Session
		{
			private string _Id;

			private string _inName;

			private string _hostId;

			public Session()
			{
				_Id = "";
				_inName = "";
				_hostId = "";
			}

			public Session(string SessionId, string inName, string hostId)
			{
				_Id = SessionId;
				_inName = inName;
				_hostId = hostId;
			}

			public string Id
			{
				get
				{
					return _Id;
				}
				set
				{
					if (value == null)
					{
						_Id = "";
						return;
					}
					_Id = value;
				}
			}

			public string inName
			{
				get
				{
					return _inName;
				}
				set
				{
					if (value == null)
					{
						_inName = "";
						return;
					}
					_inName = value;
				}
			}

			public string hostId
			{
				get
				{
					return _hostId;
				}
				set
				{
					if (value == null)
					{
						_hostId = "";
						return;
					}
					_hostId = value;
				}
			}
		}

		/// <summary>
		/// InitFromConfigURL checks this against None and Network, and RefreshServerSuppliedConfig
		/// checks it against None.
		/// </summary>
		internal enum ConfigMode
		{
			None = 0,
			Cached = 1,
			Network = 2
		}

		internal enum SmartcardRemovalAction
		{
			NoAction = 0,
			DisconnectSession = 1,
			LogoffSession = 2
		}
	}
}
