/*
 * Updates the running application from a web server chosen by the settings environment, using one
 * WebClient whose base address lets every request URI be relative. Install reads the version entry
 * and downloads the package to a temp file. DownloadFileCompleted then renames it to .msi, checks
 * its signature and pinned certificate, and runs msiexec. Once the download has succeeded,
 * PostUpdate runs both at the end of StartMsiExec and after any failure on the way, so the package
 * is deleted and the service is started again in either case. Dispose releases the WebClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

using Newtonsoft.Json;

using LanraTec.Common.Enumerations;
using LanraTec.Common.Settings;
using LanraTec.Common.Status;
using LanraTec.Models.Enumerations;
using LanraTec.Models.Web;

using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace LanraTec.Common.Services
{
	/// <summary>
	/// Checks a web server for a newer build of the running application, downloads the installer,
	/// checks its signing certificate, runs it silently through msiexec and then makes sure the
	/// "LanraTec" service is running again. Progress and errors are reported through the
	/// status events rather than thrown, except from GetLatestVersion and the download itself.
	/// </summary>
	public class UpdaterService : BaseStatusClass, IDisposable
	{
		/// <summary>
		/// GetLatestVersion and Install share this client. WebClient allows only one request at a
		/// time, so calls on one instance must not overlap.
		/// </summary>
		readonly WebClient _client;
		/// <summary>
		/// This guards Dispose so the client is released only once.
		/// </summary>
		bool _disposed;

		readonly ApplicationInformation _information;
		/// <summary>
		/// This is the same logs folder that FileService uses, derived again here from the product
		/// name, and msiexec writes its log into it.
		/// </summary>
		readonly string _logsPath;
		readonly IAppSettings _settings;

		public UpdaterService( IAppSettings settings, ApplicationInformation information )
		{
			_settings = settings;
			_information = information;

			_logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),_information.Product, Constants.Folders.LogsFolder );
			var baseUrl = "https://updates.example/";
			// Undefined, Development, QA and Test use the development server, and every other
			// environment keeps the first address.
			if (settings.Environment == CodeEnvironment.Undefined || 
			    settings.Environment == CodeEnvironment.Development || 
			    settings.Environment == CodeEnvironment.QA ||
			    settings.Environment == CodeEnvironment.Test
				) {
				baseUrl = "https://updates-dev.example/";
			}
			// The relative URIs used by GetLatestVersion and Install are resolved against this
			// base address.
			_client = new WebClient { BaseAddress = baseUrl};
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Only the managed client is released. The class has no finalizer and the public Dispose
		/// passes true, so the disposing branch is the one that runs.
		/// </summary>
		void Dispose( bool disposing )
		{
			if ( _disposed )
			{
				return;
			}

			if ( disposing )
			{
				_client?.Dispose();
			}

			_disposed = true;
		}

		/// <summary>
		/// Compares the server's version with the running one; network errors and missing-entry
		/// errors from GetLatestVersion propagate to the caller.
		/// </summary>
		public bool CheckForUpdate() => GetLatestVersion().Version > _information.Version;

		void DownloadFileCompleted( FileInfo file )
		{
			try
			{
				// GetTempFileName has already created an empty file, so a zero length is what an
				// empty download looks like.
				if ( file == null || !file.Exists || file.Length == 0 )
				{
					throw new FileNotFoundException( "Updater temp file was not downloaded.", file?.FullName );
				}

				// MoveTo updates this FileInfo, so the later messages, msiexec and PostUpdate all
				// see the .msi path; for example, tmp1A2B.tmp becomes tmp1A2B.msi in the same
				// folder.
				file.MoveTo( Path.ChangeExtension( file.FullName, ".msi" ) );
				OnStatusChanged( $@"{_information.Application} downloaded update ""{file.FullName}"", {file.Length} bytes at: {DateTimeOffset.Now}" );
				OnStatusChanged( $"{_information.Application} starting update at: {DateTimeOffset.Now}" );

				// Verification runs after the rename and before msiexec, so an unsigned or wrongly
				// signed package throws here and is never installed.
				VerifyUpdateFile( file );

				StartMsiExec( file );
			}
			catch ( Exception e )
			{
				// Errors are reported rather than thrown, and PostUpdate then removes whatever
				// file is left and makes sure the service is running. Errors from StartMsiExec,
				// such as one raised while reading the exit code, land here too.
				OnStatusChanged( e );
				PostUpdate( file );
			}
		}

		public ApplicationModel GetLatestVersion()
		{
			// The applications list sits at a fixed relative path under the base address and is
			// read as a JSON array of ApplicationModel.
			var uri = new Uri( Constants.Web.ApplicationsFile, UriKind.Relative );
			var result = _client.DownloadString( uri );
			var versions = JsonConvert.DeserializeObject<System.Collections.Generic.List<ApplicationModel>>( result );
			// Setup has no entry of its own and takes the Extractor entry, while the others match
			// by enum name; for example, Updater looks for the entry whose Application is
			// "Updater". The first match wins.
			var application = _information.Application == Applications.Setup ? Applications.Extractor.ToString() : _information.Application.ToString();
			var info = versions.FirstOrDefault( item => item.Application == application );
			if ( info == null )
			{
				throw new ApplicationException( $"Version information could not be found ({_information.Application})" );
			}

			return info;
		}

		/// <summary>
		/// Turns an msiexec exit code into the text that StartMsiExec adds to its status messages.
		/// Unlisted codes fall to the default, so 42 becomes "ERROR_UNKNOWN: An unknown error has
		/// occurred with code 42."
		/// </summary>
		static string GetMsiExitMessage( int code )
		{
			switch ( code )
			{
				case 0:
				{
					return @"ERROR_SUCCESS: The action completed successfully.";
				}

				case 13:
				{
					return @"ERROR_INVALID_DATA: The data is invalid.";
				}

				case 87:
				{
					return @"ERROR_INVALID_PARAMETER: One of the parameters was invalid.";
				}

				case 120:
				{
					return @"ERROR_CALL_NOT_IMPLEMENTED: This value is returned when a custom action attempts to call a function that cannot be called from custom actions. The function returns the value ERROR_CALL_NOT_IMPLEMENTED.";
				}

				case 1259:
				{
					return @"ERROR_APPHELP_BLOCK: If Windows Installer determines a product may be incompatible with the current operating system, it displays a dialog box informing the user and asking whether to try to install anyway. This error code is returned if the user chooses not to try the installation.";
				}

				case 1601:
				{
					return @"ERROR_INSTALL_SERVICE_FAILURE: The Windows Installer service could not be accessed. Contact your support personnel to verify that the Windows Installer service is properly registered.";
				}

				case 1602:
				{
					return @"ERROR_INSTALL_USEREXIT: The user cancels installation.";
				}

				case 1603:
				{
					return @"ERROR_INSTALL_FAILURE: A fatal error occurred during installation.";
				}

				case 1604:
				{
					return @"ERROR_INSTALL_SUSPEND: Installation suspended, incomplete.";
				}
				case 1605:
				{
					return @"ERROR_UNKNOWN_PRODUCT: This action is only valid for products that are currently installed.";
				}

				case 1606:
				{
					return @"ERROR_UNKNOWN_FEATURE: The feature identifier is not registered.";
				}

				case 1607:
				{
					return @"ERROR_UNKNOWN_COMPONENT: The component identifier is not registered.";
				}

				case 1608:
				{
					return @"ERROR_UNKNOWN_PROPERTY: This is an unknown property.";
				}

				case 1609:
				{
					return @"ERROR_INVALID_HANDLE_STATE: The handle is in an invalid state.";
				}

				case 1610:
				{
					return @"ERROR_BAD_CONFIGURATION: The configuration data for this product is corrupt. Contact your support personnel.";
				}

				case 1611:
				{
					return @"ERROR_INDEX_ABSENT: The component qualifier not present.";
				}

				case 1612:
				{
					return @"ERROR_INSTALL_SOURCE_ABSENT: The installation source for this product is not available. Verify that the source exists and that you can access it.";
				}

				case 1613:
				{
					return @"ERROR_INSTALL_PACKAGE_VERSION: This installation package cannot be installed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service.";
				}

				case 1614:
				{
					return @"ERROR_PRODUCT_UNINSTALLED: The product is uninstalled.";
				}

				case 1615:
				{
					return @"ERROR_BAD_QUERY_SYNTAX: The SQL query syntax is invalid or unsupported.";
				}

				case 1616:
				{
					return @"ERROR_INVALID_FIELD: The record field does not exist.";
				}

				case 1618:
				{
					return @"ERROR_INSTALL_ALREADY_RUNNING: Another installation is already in progress. Complete that installation before proceeding with this install.";
				}

				case 1619:
				{
					return @"ERROR_INSTALL_PACKAGE_OPEN_FAILED: This installation package could not be opened. Verify that the package exists and is accessible, or contact the application vendor to verify that this is a valid Windows Installer package.";
				}

				case 1620:
				{
					return @"ERROR_INSTALL_PACKAGE_INVALID: This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package.";
				}

				case 1621:
				{
					return @"ERROR_INSTALL_UI_FAILURE: There was an error starting the Windows Installer service user interface. Contact your support personnel.";
				}

				case 1622:
				{
					return @"ERROR_INSTALL_LOG_FAILURE: There was an error opening installation log file. Verify that the specified log file location exists and is writable.";
				}

				case 1623:
				{
					return @"ERROR_INSTALL_LANGUAGE_UNSUPPORTED: This language of this installation package is not supported by your system.";
				}

				case 1624:
				{
					return @"ERROR_INSTALL_TRANSFORM_FAILURE: There was an error applying transforms. Verify that the specified transform paths are valid.";
				}

				case 1625:
				{
					return @"ERROR_INSTALL_PACKAGE_REJECTED: This installation is forbidden by system policy. Contact your system administrator.";
				}

				case 1626:
				{
					return @"ERROR_FUNCTION_NOT_CALLED: The function could not be executed.";
				}

				case 1627:
				{
					return @"ERROR_FUNCTION_FAILED: The function failed during execution.";
				}

				case 1628:
				{
					return @"ERROR_INVALID_TABLE: An invalid or unknown table was specified.";
				}

				case 1629:
				{
					return @"ERROR_DATATYPE_MISMATCH: The data supplied is the wrong type.";
				}

				case 1630:
				{
					return @"ERROR_UNSUPPORTED_TYPE: Data of this type is not supported.";
				}

				case 1631:
				{
					return @"ERROR_CREATE_FAILED: The Windows Installer service failed to start. Contact your support personnel.";
				}

				case 1632:
				{
					return @"ERROR_INSTALL_TEMP_UNWRITABLE: The Temp folder is either full or inaccessible. Verify that the Temp folder exists and that you can write to it.";
				}

				case 1633:
				{
					return @"ERROR_INSTALL_PLATFORM_UNSUPPORTED: This installation package is not supported on this platform. Contact your application vendor.";
				}

				case 1634:
				{
					return @"ERROR_INSTALL_NOTUSED: Component is not used on this machine.";
				}

				case 1635:
				{
					return @"ERROR_PATCH_PACKAGE_OPEN_FAILED: This patch package could not be opened. Verify that the patch package exists and is accessible, or contact the application vendor to verify that this is a valid Windows Installer patch package.";
				}

				case 1636:
				{
					return @"ERROR_PATCH_PACKAGE_INVALID: This patch package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer patch package.";
				}

				case 1637:
				{
					return @"ERROR_PATCH_PACKAGE_UNSUPPORTED: This patch package cannot be processed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service.";
				}

				case 1638:
				{
					return @"ERROR_PRODUCT_VERSION: Another version of this product is already installed. Installation of this version cannot continue. To configure or remove the existing version of this product, use Add/Remove Programs in Control Panel.";
				}

				case 1639:
				{
					return @"ERROR_INVALID_COMMAND_LINE: Invalid command line argument. Consult the Windows Installer SDK for detailed command-line help.";
				}

				case 1640:
				{
					return @"ERROR_INSTALL_REMOTE_DISALLOWED: The current user is not permitted to perform installations from a client session of a server running the Terminal Server role service.";
				}

				case 1641:
				{
					return @"ERROR_SUCCESS_REBOOT_INITIATED: The installer has initiated a restart. This message is indicative of a success.";
				}

				case 1642:
				{
					return @"ERROR_PATCH_TARGET_NOT_FOUND: The installer cannot install the upgrade patch because the program being upgraded may be missing or the upgrade patch updates a different version of the program. Verify that the program to be upgraded exists on your computer and that you have the correct upgrade patch.";
				}

				case 1643:
				{
					return @"ERROR_PATCH_PACKAGE_REJECTED: The patch package is not permitted by system policy.";
				}

				case 1644:
				{
					return @"ERROR_INSTALL_TRANSFORM_REJECTED: One or more customizations are not permitted by system policy.";
				}

				case 1645:
				{
					return @"ERROR_INSTALL_REMOTE_PROHIBITED: Windows Installer does not permit installation from a Remote Desktop Connection.";
				}

				case 1646:
				{
					return @"ERROR_PATCH_REMOVAL_UNSUPPORTED: The patch package is not a removable patch package.";
				}

				case 1647:
				{
					return @"ERROR_UNKNOWN_PATCH: The patch is not applied to this product.";
				}

				case 1648:
				{
					return @"ERROR_PATCH_NO_SEQUENCE: No valid sequence could be found for the set of patches.";
				}

				case 1649:
				{
					return @"ERROR_PATCH_REMOVAL_DISALLOWED: Patch removal was disallowed by policy.";
				}

				case 1650:
				{
					return @"ERROR_INVALID_PATCH_XML: The XML patch data is invalid.";
				}

				case 1651:
				{
					return @"ERROR_PATCH_MANAGED_ADVERTISED_PRODUCT: Administrative user failed to apply patch for a per-user managed or a per-machine application that is in advertise state.";
				}

				case 1652:
				{
					return @"ERROR_INSTALL_SERVICE_SAFEBOOT: Windows Installer is not accessible when the computer is in Safe Mode. Exit Safe Mode and try again or try using System Restore to return your computer to a previous state.";
				}

				case 1653:
				{
					return @"ERROR_ROLLBACK_DISABLED: Could not perform a multiple-package transaction because rollback has been disabled. Multiple-Package Installations cannot run if rollback is disabled.";
				}

				case 1654:
				{
					return @"ERROR_INSTALL_REJECTED: The app that you are trying to run is not supported on this version of Windows. A Windows Installer package, patch, or transform that has not been signed by Microsoft cannot be installed on an ARM computer.";
				}

				case 3010:
				{
					return @"ERROR_SUCCESS_REBOOT_REQUIRED: A restart is required to complete the install. This message is indicative of a success. This does not include installs where the ForceReboot action is run.";
				}

				default:
				{
					return $@"ERROR_UNKNOWN: An unknown error has occurred with code {code}.";
				}
			}
		}

		/// <summary>
		/// Installs whatever version the server lists without comparing it to the running one, so
		/// call CheckForUpdate first to avoid reinstalling the same version.
		/// </summary>
		public void Install() => Install( GetLatestVersion() );

		public void Install(ApplicationModel application)
		{
			// This creates an empty temp file, which the download then overwrites.
			var tempFile = new FileInfo( Path.GetTempFileName() );
			// The URL from the version entry is relative and resolves against the client's base
			// address.
			var uri = new Uri( application.Url, UriKind.Relative );
			// This is a blocking download; if it throws, the temp file is deleted and the exception
			// reaches the caller, since DownloadFileCompleted, which cleans up otherwise, never runs.
			try
			{
				_client.DownloadFile( uri, tempFile.FullName );
			}
			catch
			{
				tempFile.Delete();
				throw;
			}
			// Everything runs on the calling thread, so Install returns only after msiexec ends or
			// the two-minute wait runs out.
			DownloadFileCompleted(tempFile);
		}

		void PostUpdate( FileInfo file)
		{
			// The delete and the service start have separate try blocks, so a failed delete still
			// lets the service be started.
			try
			{
				if ( file != null && file.Exists ) {
					file.Delete();
					OnStatusChanged(StatusCategory.Success, $"{_information.Application} update deleted file \"{file.FullName}\"");
				}
			}
			catch ( Exception e ) {
				OnStatusChanged(e);
			}

			try
			{
				// The service is started only if it is not already running. Waiting longer than
				// ten seconds throws, and that error is reported like the others.
				using (var service = new ServiceController("LanraTec"))
				{
					if (service.Status != ServiceControllerStatus.Running)
					{
						service.Start();
						service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
					}
				}
			}
			catch (Exception e)
			{
				OnStatusChanged(e);
			}
		}

		void StartMsiExec( FileInfo file )
		{
			// There is one installer log per day, shared by every run that day, because the /L*V!+
			// option writes a verbose log that is flushed per line (!) and appended to (+).
			var logFile = Path.Combine( _logsPath, $"{DateTime.Today:yyyyMMdd}_Installer.txt" );
			OnStatusChanged($@"Updating {_information.Application} using MSI file ""{file.FullName}"" and logging to ""{logFile}"".");
			// /quiet and /qn suppress all installer UI, and /norestart keeps msiexec from
			// rebooting the machine. Redirecting standard output requires UseShellExecute to be
			// false.
			var process = new Process
			                              {
				                              EnableRaisingEvents = true,
				                              StartInfo = new ProcessStartInfo
				                              {
					                              // https://msdn.microsoft.com/en-us/library/aa367988%28v=vs.85%29.aspx
					                              // https://msdn.microsoft.com/en-us/library/aa372024%28v=VS.85%29.aspx#PROPERTIES_SUPPORTED_BY_THE_WINDOWS__92448DEF_8915_44B6_80B0_C2C906B63F92_
						                              FileName		        = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.System ), "msiexec.exe" ),
						                              Arguments		        = $@"/i ""{file.FullName}"" /quiet /qn /norestart /L*V!+ ""{logFile}""",
						                              UseShellExecute       = false,
						                              RedirectStandardOutput = true,
					                              }
			                              };
			process.Start();

			// Output is read to the end before waiting, which keeps the child process from
			// blocking on a full output pipe.
			var output = process.StandardOutput.ReadToEnd();
			// This waits at most 120000 ms, which is two minutes. If msiexec is still running by
			// then, reading ExitCode below throws InvalidOperationException, which
			// DownloadFileCompleted reports before calling PostUpdate.
			process.WaitForExit( 120000 );

			var message = GetMsiExitMessage( process.ExitCode );
			// 0, and 1638 (already installed), count as success. 3010 means the install succeeded
			// but needs a restart that /norestart held back, so it is a warning. Any other code is
			// an error.
			switch ( process.ExitCode )
			{
				case 0:
				    OnStatusChanged( StatusCategory.Success, $"{_information.Application} was successfully updated with installer result {process.ExitCode} {message}. {output}" );
				    break;

				case 1638:
				    OnStatusChanged( StatusCategory.Success, $"{_information.Application} is already installed with installer result {process.ExitCode} {message}. {output}" );
				    break;

				case 3010:
				    OnStatusChanged( StatusCategory.Warning, $"{_information.Application} was successfully updated with installer result {process.ExitCode} {message}. {output}" );
				    break;

				default:
				    OnStatusChanged( StatusCategory.Error, $"{_information.Application} did not update due to an error with installer result {process.ExitCode} {message}. {output}" );
				    break;
			}

			// The whole installer log is sent as one status message, so a verbose log makes that
			// message long.
			if (File.Exists(logFile))
			{
				var logData = File.ReadAllText(logFile);
					OnStatusChanged( StatusCategory.Success, $@"{_information.Application} update log file ""{logFile}"": {logData}" );
			}
			else
				OnStatusChanged( StatusCategory.Warning, $@"{_information.Application} Service installation log file ""{logFile}"" was not recorded." );

			// This also runs after a failed install, because only a thrown exception skips it.
			PostUpdate( file );
		}

		static void VerifyUpdateFile( FileInfo file )
		{
			// CreateFromSignedFile throws CryptographicException when the file has no Authenticode
			// signature, and DownloadFileCompleted reports that error.
			var signer = X509Certificate.CreateFromSignedFile( file.FullName );
			var cert = new X509Certificate2( signer.Handle );

			// All conditions must hold: the signature must cover the file's present content, the
			// certificate must be this exact pinned certificate, and its chain must validate. An
			// altered, re-signed or expired package is rejected.
			if ( !IsSignatureValid( file.FullName ) || (cert.Thumbprint != "722F3E3A8ADAC28035566619DEFEF04D28C91B48") || !cert.Verify() )
			{
				// DownloadFileCompleted catches this, reports it and deletes the package through
				// PostUpdate.
				throw new CryptographicException( "LanraTec update certificate is not valid." );
			}
		}

		// Windows checks the file's Authenticode signature against its content
		// (WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI); CreateFromSignedFile only reads the certificate.
		static bool IsSignatureValid( string fileName )
		{
			// pcwszFilePath is marshalled as a wide string inside the unmanaged copy made below.
			var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf( typeof( WinTrustFileInfo ) ), pcwszFilePath = fileName };
			// The file info has to live in unmanaged memory because WinTrustData holds only a
			// pointer to it.
			var filePointer = Marshal.AllocHGlobal( Marshal.SizeOf( typeof( WinTrustFileInfo ) ) );
			Marshal.StructureToPtr( fileInfo, filePointer, false );
			try
			{
				// dwUIChoice 2 asks for no UI, and dwUnionChoice 1 says that pFile points at file
				// info. The fields left at zero request no revocation flags and no state action.
				var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf( typeof( WinTrustData ) ), dwUIChoice = 2, dwUnionChoice = 1, pFile = filePointer };
				return WinVerifyTrust( IntPtr.Zero, new Guid( "00AAC56B-CD44-11d0-8CC2-00C04FC295EE" ), data ) == 0;
			}
			finally
			{
				// DestroyStructure frees the unmanaged copy of the path string before the block
				// itself is freed, and both steps run even when WinVerifyTrust throws.
				Marshal.DestroyStructure( filePointer, typeof( WinTrustFileInfo ) );
				Marshal.FreeHGlobal( filePointer );
			}
		}

		/// <summary>
		/// WinTrustData is a class, so it is passed as a pointer, and the Guid is marshalled as a
		/// pointer to a GUID. A return value of 0 means the file is trusted.
		/// </summary>
		[DllImport( "wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode )]
		static extern int WinVerifyTrust( IntPtr hwnd, [MarshalAs( UnmanagedType.LPStruct )] Guid actionId, WinTrustData data );

		/// <summary>
		/// The field order and types must match the native WINTRUST_FILE_INFO layout, and cbStruct
		/// carries the marshalled size so that Windows can check it.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
		struct WinTrustFileInfo
		{
			public uint cbStruct;
			[MarshalAs( UnmanagedType.LPWStr )] public string pcwszFilePath;
			public IntPtr hFile;
			public IntPtr pgKnownSubject;
		}

		/// <summary>
		/// Mirrors the native WINTRUST_DATA structure field for field, in this order; reordering or
		/// retyping a field would shift every field after it.
		/// </summary>
		[StructLayout( LayoutKind.Sequential )]
		class WinTrustData
		{
			public uint cbStruct;
			public IntPtr pPolicyCallbackData;
			public IntPtr pSIPClientData;
			public uint dwUIChoice;
			public uint fdwRevocationChecks;
			public uint dwUnionChoice;
			public IntPtr pFile;
			public uint dwStateAction;
			public IntPtr hWVTStateData;
			public IntPtr pwszURLReference;
			public uint dwProvFlags;
			public uint dwUIContext;
		}
	}
}
