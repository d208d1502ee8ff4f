/*
 * Adds a domain's web content to the dump incrementally, unless the run is a migration or
 * configuration-only dump, in which case the base class does a full dump. The web root is walked
 * recursively, as the hosting system user when one is set, into a temp listing file with one
 * tab-separated line per non-excluded entry: relative path, d or f, size, and last-write seconds
 * since 1970. That listing, the previous index and the last increment file go to
 * AddDirectoryToContentIncrementally. Its result is marked indexed and registered, and error_docs
 * gets the same treatment when enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;
using Legacy.Advapi32;
using Legacy.Kernel;

namespace psa121dumpagent
{
	public class VHostContentBuilder: psa120dumpagent.VHostContentBuilder
	{
		public VHostContentBuilder (psadumpagent.PsaDumpagent dumpAgent) : base (dumpAgent)
		{
		}

		public override void AddDomainVhost (psadumpschema.Site domain, psadumpschema.Phosting phosting, string vhostPath)
		{
			// Incremental only when neither MigrationMode nor ConfigurationOnly is set.
			if (isIncrementalBackup ()) {
				addDomainVhostIncrementally (domain, phosting, vhostPath);
				return;
			}

			base.AddDomainVhost (domain, phosting, vhostPath);
		}

		protected virtual void addDomainVhostIncrementally (psadumpschema.Site domain, psadumpschema.Phosting phosting, string vhostPath)
		{
			m_dumpEnv.addDebug ("Add virtual host content incrementally");

			// Declared outside the try so the finally can delete whichever listings were created;
			// null means none was.
			string htdocsLogFile = null;
			string errdocsLogFile = null;
			try {
				string user = string.Empty;
				string password = string.Empty;
				// If the user stays empty, the listing runs under the agent's own identity.
				GetSysuserNameAndPassword (phosting, ref user, ref password);

				string[] exclude = getDomainVhostExcludes ();
				htdocsLogFile = dumpDirectoryListing (vhostPath, exclude, user, password);
				
				string tmpFile = psadumpagent.CommonEnv.GetTempFileName ();
				if (domain.relatedDumps == null)
					domain.relatedDumps = new SortedSet<string> ();

				// tmpFile receives the user-data index, which is registered only after any
				// error_docs work.
				var cid = AddDirectoryToContentIncrementally (phosting, psadumpschema.Types.CidType.user_data, htdocsLogFile,
					m_dumpEnv.Params.m_lastIndexPath, m_dumpEnv.Params.m_lastIncrementFile, vhostPath, phosting, 
					"user-data", tmpFile, domain.relatedDumps, user, password);
				try {
					cid.indexed = new psadumpschema.Types.CBoolean (true);
					s_domainVhost.Add (domain.name, 
					    new DomainContent (vhostPath, cid));
				} catch (ArgumentException) {
					m_dumpEnv.addDebug (string.Format ("Directory '{0}' already added to domain Vhosts", vhostPath));
				}

				// errdocs is nullable; null counts as disabled. A null exclude list skips nothing.
				if (phosting.errdocs != null && phosting.errdocs.Value) {
					var errdocsPath = Path.Combine (vhostPath, "error_docs");
					errdocsLogFile = dumpDirectoryListing (errdocsPath, null, user, password);

					var errDocsIndexTmpFile = psadumpagent.CommonEnv.GetTempFileName ();
	                cid = AddDirectoryToContentIncrementally (phosting, psadumpschema.Types.CidType.error_docs, errdocsLogFile,
						m_dumpEnv.Params.m_lastIndexPath, m_dumpEnv.Params.m_lastIncrementFile, errdocsPath, phosting, 
						"error_docs", errDocsIndexTmpFile, domain.relatedDumps, user, password);
					cid.indexed = new psadumpschema.Types.CBoolean (true);

					m_fsCreator.RegistryContentIndex ((object) domain, errDocsIndexTmpFile, "cid_error_docs");
				}
				m_fsCreator.RegistryContentIndex ((object) domain, tmpFile, "cid_user-data");
			} finally {
				deleteFileNoThrow (htdocsLogFile);
				deleteFileNoThrow (errdocsLogFile);
			}
		}

		private void deleteFileNoThrow(string path)
		{
			try {
				if (string.IsNullOrEmpty (path) == false && File.Exists (path)) {
					File.Delete (path);
				}
			} catch {
			}
		}

		private bool isIncrementalBackup ()
		{
			return !(m_dumpEnv.Params.MigrationMode || m_dumpEnv.Params.ConfigurationOnly);
		}

		/// <summary>
		/// Relative paths drop the first szPathTrim characters: root "C:\vh\a" (7 chars) gives trim
		/// 8, so "C:\vh\a\httpdocs\x.html" becomes "httpdocs/x.html". An excluded directory is also
		/// not descended.
		/// </summary>
		private void dumpDirectoryListing(string dirPath, StreamWriter ostm, int szPathTrim, string[] exclude)
		{
			foreach(var f in Directory.EnumerateFileSystemEntries(dirPath, "*", SearchOption.TopDirectoryOnly))
			{
				string relativePath = f.Substring(szPathTrim).Replace('\\', '/');
				if (exclude != null && exclude.Contains (relativePath))
					continue;
				FileInfo fi = new FileInfo(f);
				bool isDir = (fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
				bool isRp = (fi.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
				char type = isDir ? 'd' : 'f';
				TimeSpan ts = (fi.LastWriteTime.Subtract(new DateTime(1970, 1, 1)));
				// The cast truncates fractional seconds; directories report size 0.
				ulong epoch = (ulong)ts.TotalSeconds;
				ostm.WriteLine("{0}\t{1}\t{2}\t{3}", relativePath, type, isDir?0:fi.Length, epoch);
				// Reparse-point directories are listed but not followed into their targets.
				if(isDir && !isRp)
				{
					try {
						dumpDirectoryListing(f, ostm, szPathTrim, exclude);
					} catch (Exception ex) {
						m_dumpEnv.addDebug (ex.Message);
					}
				}
			}
		}
		
		private string dumpDirectoryListing(string dirPath, string[] exclude, string user, string password)
		{
			m_dumpEnv.addDebug(string.Format("Dump '{0}' directory listing for user '{1}'", dirPath, user));
			string listingFile = psadumpagent.CommonEnv.GetTempFileName();
			// Plus one skips the separator after the root.
			int szPathTrim = dirPath.Length + 1;

			using (StreamWriter ostm = new StreamWriter (listingFile, false, new UTF8Encoding (false))) {
				// UTF-8 without BOM and "\n" endings, whatever the platform.
				ostm.NewLine = "\n";
				IntPtr token = IntPtr.Zero;
				try {
					if (string.IsNullOrEmpty (user) == false) {
						// Network logon against the local machine ("."); on failure, the Win32
						// error is wrapped and the content is not dumped.
						if (!Security.LogonUser (user, ".", password, (int)LogonType.LOGON32_LOGON_NETWORK, (int)LogonProvider.LOGON32_PROVIDER_WINNT50, ref token)) {
							throw new ApplicationException ("Unable to logon under sysuser account. Webspace content will not be dumped.",
								new Win32Exception (Marshal.GetLastWin32Error ()));
						}

						using (var identity = new System.Security.Principal.WindowsIdentity (token))
						using (WindowsImpersonationContext context = identity.Impersonate ()) {
							try {
			  					dumpDirectoryListing(dirPath, ostm, szPathTrim, exclude);
							} finally {
								context.Undo (); //Revert to self!
							}
						}
					} else {
						dumpDirectoryListing(dirPath, ostm, szPathTrim, exclude);
					}
				} catch(Exception ex) {
					// Logged, then rethrown so the caller's finally still deletes the listing
					// files.
					m_dumpEnv.addDebug(ex.Message);
					throw;
				} finally {
					// The logon token is closed on every path, including failed impersonation.
					if (token != IntPtr.Zero) {
						Handle.CloseHandle (token);
						token = IntPtr.Zero;
					}
				}
			}
			return listingFile;
		}
	}
}
