/*
 * Formats the executing assembly's version using templates in which $m, $n, $b and $r stand for
 * major, minor, build and revision. The constructor reads the version once, and every property and
 * ToString overload passes its template to a single regex replace whose evaluator swaps each token
 * for its number.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Telerik.RadWindowUtils
{
	public class ControlVersion : IFormattable
	{
		#region FormatRegex

		/// <summary>
		/// Tokens $m, $n, $b and $r (any case) become major, minor, build and revision; all other
		/// text is copied as is.
		/// </summary>
		private Regex _regex = new Regex(@"(\$[mnbr])", RegexOptions.IgnoreCase);
		private Version assemblyVersion;

		#endregion

		public ControlVersion()
		{
			Assembly assem = Assembly.GetExecutingAssembly();
			assemblyVersion = assem.GetName().Version;

		}

		public string  MajorMinor
		{
			get{ return ToString("$m.$n");}
		}
		public string MajorMinorBuild
		{
			get{ return ToString("$m.$n.$b");}
		}
		public string MajorMinorAsUrl
		{
			// Underscores suit URL path segments, so version 2.1 gives "2_1".
			get{ return ToString("$m_$n");}
		}
		public string MajorMinorBuildAsUrl
		{
			get{return ToString("$m_$n_$b");}
		}
		#region Overrides

		public override string ToString()
		{
			return ToString("$m.$n.$b.$r", null);
		}
      
		public string ToString(string format)
		{
			return ToString(format, null);
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			// A null format falls back to the four-part template.
			return _regex.Replace(format == null ? "$m.$n.$b.$r" : format, new MatchEvaluator(MatchEval));
		}

		#endregion
    

		private string MatchEval(Match m)
		{
			// Lower-casing matches the case-insensitive regex, so "$M" selects the same branch as
			// "$m".
			switch (m.Value.ToLower())
			{
				case "$m":
					return assemblyVersion.Major.ToString();
				case "$n":
					return assemblyVersion.Minor.ToString();
				case "$b":
					return assemblyVersion.Build.ToString();
				case "$r":
					return assemblyVersion.Revision.ToString();
				default:
					return m.Value;
			}
		}

	}
}
