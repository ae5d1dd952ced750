/*
 * Holds the descriptive fields of one version together with an alternate code name, description
 * and version. ToString prints each field on its own line, and RequiresAlias reports whether the
 * alternate set differs from the primary one.
 */
using System;
using System.Text;

namespace PelteMex.LiveUpdate.DataAccess
{
	public struct VersionInfo
	{
		public string CodeName;
		public string Name;
		public string Description;
		public string Module;
		public string Dependencies;
		public string Version;
		public string ProgressiveNumber;
		public DateTime ReleaseDate;
		public string AltCodeName;
		public string AltDescription;
		public string AltVersion;

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString ()
		{
			StringBuilder sb = new StringBuilder ();

			sb.AppendFormat ("Code: {0}\n", CodeName);
			sb.AppendFormat ("Name: {0}\n", Name);
			sb.AppendFormat ("Description: {0}\n", Description);
			sb.AppendFormat ("Module: {0}\n", Module);
			sb.AppendFormat ("Dependencies: {0}\n", Dependencies);
			sb.AppendFormat ("Version: {0}\n", Version);
			sb.AppendFormat ("ProgressiveNumber: {0}\n", ProgressiveNumber);
			// The release date is printed day first with its time part dropped.
			sb.AppendFormat ("ReleaseDate: {0}\n", ReleaseDate.ToString ("dd/MM/yyyy"));
			sb.AppendFormat ("AltCode: {0}\n", AltCodeName);
			sb.AppendFormat ("AltDescription: {0}\n", AltDescription);
			sb.AppendFormat ("AltVersion: {0}\n", AltVersion);

			return sb.ToString ();
		}

		/// <summary>
		/// Determines whether [requires alias].
		/// </summary>
		public bool RequiresAlias ()
		{
			// True when any of the three pairs differs; comparison is ordinal and case-sensitive,
			// so values differing only in letter case count as different, while two nulls count as
			// equal.
			return (this.CodeName != this.AltCodeName || this.Description != this.AltDescription || this.Version != this.AltVersion);
		}
	}
}
