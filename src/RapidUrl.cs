using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace RobotStudio.Services.Rapid
{
	/// <summary>
	/// Represents a RAPID URL.
	/// </summary>
	public struct RapidUrl : IEquatable<RapidUrl>, IComparable<RapidUrl>
	{
		/// <summary>
		/// RAPID names are compared ignoring case, so equality, hashing, ordering and prefix checks
		/// all use this comparer.
		/// </summary>
		static StringComparer _comparer = StringComparer.OrdinalIgnoreCase;

		string _url;
		ReadOnlyCollection<string> _parts;

		/// <summary>
		/// Creates RapidUrl from string.
		/// </summary>
		/// <param name="url">RAPID URL.</param>
		public RapidUrl(string url)
		{
			this._url = url;
			// Empty entries are removed, so "/RAPID/T_ROB1" and "RAPID//T_ROB1/" both give the
			// parts [RAPID, T_ROB1]. A null url throws here.
			this._parts = new ReadOnlyCollection<string>(url.Split(new char[] { '/' },
				StringSplitOptions.RemoveEmptyEntries));
		}

		/// <summary>
		/// Creates RapidUrl from parts.
		/// </summary>
		/// <param name="parts">List of parts</param>
		public RapidUrl(params string[] parts)
			: this("/" + string.Join("/", parts))
		{
		}

		/// <summary>
		/// Gets a string containing full RAPID URL.
		/// </summary>
		public string Url { get { return _url; } }

		/// <summary>
		/// Gets a ReadOnlyCollection containing RAPID URL split by /.
		/// </summary>
		public ReadOnlyCollection<string> Parts { get { return _parts; } }

		/// <summary>
		/// Gets a bool indicating whether url is valid RAPID url or not.
		/// </summary>
		public bool IsValidRapidUrl { get { return _parts.Count > 0 && _parts[0] == "RAPID"; } }

		/// <summary>
		/// Gets a string containing RAPID task-name.
		/// May be null if its a toplevel symbol.
		/// </summary>
		public string TaskName { get { return (_parts.Count <= 1) ? null : (_parts[1]); } }

		/// <summary>
		/// Gets a string containing RAPID module-name.
		/// May be null if its a task level symbol.
		/// </summary>
		public string ModuleName { get { return (_parts.Count <= 2) ? null : (_parts[2]); } }

		/// <summary>
		/// Gets a url to the task-level for this RAPID symbol.
		/// </summary>
		/// <returns>The task URL or null in case this url is not valid
		/// or is a toplevel symbol.</returns>
		public string GetTaskUrl()
		{
			// For "/RAPID/T_ROB1/Module1/reg1" this gives "/RAPID/T_ROB1".
			return (!IsValidRapidUrl || _parts.Count <= 1)
				? null : ("/RAPID/" + TaskName);
		}

		/// <summary>
		/// Gets a url to the module-level for this RAPID symbol.
		/// </summary>
		/// <returns>The module URL or null in case this url is not valid
		/// or is a task-level or toplevel symbol.</returns>
		public string GetModuleUrl()
		{
			return (!IsValidRapidUrl || _parts.Count <= 2)
				? null : ("/RAPID/" + TaskName + "/" + ModuleName);
		}

		/// <summary>
		/// Gets a url to the parent-level for this RAPID symbol.
		/// </summary>
		/// <returns>The parent URL or this url in case it is already a toplevel symbol.</returns>
		public string GetParentUrl()
		{
			// The top level has no parent, so it is returned unchanged.
			if (_url == "/RAPID")
				return _url;
			int i = _url.LastIndexOf('/');
			// A string with no '/' has no parent and is returned as it is. A trailing '/' only
			// strips itself, so "/RAPID/T/" gives "/RAPID/T".
			if (i < 0)
				return _url;
			return (_url.Substring(0, i));
		}

		//Conversion from string to RapidUrl
		public static implicit operator RapidUrl(string url) { return new RapidUrl(url); }
		//Conversion from RapidUrl to string
		public static implicit operator string(RapidUrl rapidUrl) { return rapidUrl._url; }

		public override string ToString() { return _url; }
		/// <summary>
		/// Compares the raw strings, so "/RAPID/T" and "RAPID/T" are unequal even though their
		/// parts match.
		/// </summary>
		public override bool Equals(object obj) { return obj is RapidUrl && _comparer.Equals((string)this, (string)(RapidUrl)obj); }
		public override int GetHashCode() { return _comparer.GetHashCode(_url); }

		public bool Equals(RapidUrl other) { return _comparer.Equals(this._url, other._url); }
		public int CompareTo(RapidUrl other) { return _comparer.Compare(this._url, other._url); }

		/// <summary>
		/// Determines whether the given URL is a prefix of this URL.
		/// </summary>
		/// <returns>true if rhs is a prefix of this RapidUrl - otherwise false.</returns>
		public bool StartsWith(RapidUrl rhs)
		{
			if (Parts.Count < rhs.Parts.Count)
				return false;
			for (int i = 0; i < rhs.Parts.Count; i++)
				if (!_comparer.Equals(Parts[i], rhs.Parts[i]))
					return false;
			return true;
		}

		/// <summary>
		/// Gets a string with a sub-url.
		/// </summary>
		/// <param name="numParts">Number of parts in the url to return.</param>
		/// <returns>parts[0]/.../parts[num-1].</returns>
		public RapidUrl SubUrl(int numParts)
		{
			// A numParts larger than the count just returns all the parts, and 0 gives "/". The
			// result is rebuilt from the parts, so doubled slashes are lost.
			return new RapidUrl("/" +
					string.Join("/", _parts.Take(numParts)));
		}

		/// <summary>
		/// Appends a name to the url.
		/// </summary>
		/// <returns>parts[0]/.../parts[num-1]/name.</returns>
		public RapidUrl Append(string name)
		{
			return new RapidUrl(this.Url + "/" + name);
		}
	}
}
