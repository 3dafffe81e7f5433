/*
 * Searches a RAPID controller connection for symbols of several kinds and builds them into one XML
 * tree. Dump first stores the exclusion set and then calls GetSymbols for each symbol kind.
 * GetSymbols searches the controller right away and records the URL of every symbol it returns in
 * _dumpedSymbolUrls. Record components and parameters are fetched separately for each record,
 * function and procedure while the XML is being built. _dumpedSymbolUrls keeps growing across Dump
 * calls because nothing clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Internal;

namespace RobotStudio.Services.Rapid
{
	/// <summary>
	/// Class used for writing XML file with information about RAPID MetaData.
	/// </summary>
	public class RapidSymbolDumper
	{
		/// <summary>
		/// Every search goes through this connection and blocks on Result, so a dump waits for each
		/// controller round trip in turn.
		/// </summary>
		RobControllerConnection _conn;
		string _taskName;
		/// <summary>
		/// Assigned at the start of each Dump call and read by GetSymbols, so it must be set before
		/// any symbol search runs.
		/// </summary>
		HashSet<string> _excludedSymbols;
		/// <summary>
		/// Case-insensitive set of the URLs returned by GetSymbols. It includes every declaration,
		/// even though the XML later sorts declarations by CONST, PERS or VAR.
		/// </summary>
		internal HashSet<string> _dumpedSymbolUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Creates new SymbolDumper used to acquire information about RAPID symbols.
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="taskName"></param>
		public RapidSymbolDumper(RobControllerConnection conn, string taskName)
		{
			this._conn = conn;
			this._taskName = taskName;
		}

		/// <summary>
		/// Dumpes a list of RapidSymbols from 
		/// RobControllerConnection.Rapid.SearchSymbol() to
		/// an Xml element structure.
		/// </summary>
		/// <param name="excludedSymbols">Exclude symbols with these URLs</param>
		/// <param name="additionalSymbols">Additional elements to write</param>
		/// <returns>An XML element with symbols</returns>
		public XElement Dump(HashSet<string> excludedSymbols, IEnumerable<XElement> additionalSymbols)
		{
			this._excludedSymbols = excludedSymbols;

			// The two search roots are the system level and this task's level. For a task named
			// "T1" they are "/RAPID" and "/RAPID/T1".
			var searchUrls = new string[] { "/RAPID", "/RAPID/" + _taskName };

			// Each GetSymbols call searches both roots immediately, so the controller is queried
			// here and not when the XML is built.
			var atomicTypesQuery = GetSymbols<RobSymbolAtomic>(RobSymbolType.DATATYPE, searchUrls);

			var recordTypesQuery = GetSymbols<RobSymbolRecord>(RobSymbolType.RECORD, searchUrls);

			var declarationsQuery = GetSymbols<RobSymbolDataDeclaration>(
				RobSymbolType.DATADECL, searchUrls);

			var functionsQuery = GetSymbols<RobSymbolFunction>(
				RobSymbolType.FUNCTION, searchUrls);

			var proceduresQuery = GetSymbols<RobSymbolProcedure>(
				RobSymbolType.PROCEDURE, searchUrls);
			// Adds a second search limited to the Local classification key. Concat keeps any
			// procedure that both searches return.
			proceduresQuery = proceduresQuery.Concat(GetSymbols<RobSymbolProcedure>(RobSymbolType.PROCEDURE, RobClassificationKey.Local, searchUrls));
			// Merges the procedures found in the task's "#SYS" block, for example
			// "/RAPID/T1/#SYS", through Union. Union's comparer treats two procedures as equal
			// when their URLs match, ignoring case.
			proceduresQuery = proceduresQuery.Union(GetSymbols<RobSymbolProcedure>(RobSymbolType.PROCEDURE,
				searchUrls[1] + "/#SYS"), new LambdaComparer<RobSymbolProcedure>(
					(RobSymbolProcedure a, RobSymbolProcedure b) => { return string.Equals(a.Url, b.Url, StringComparison.OrdinalIgnoreCase); }
				)
			);

			var trapsQuery = GetSymbols<RobSymbolTrap>(RobSymbolType.TRAP, searchUrls);

			var aliasesQuery = GetSymbols<RobSymbolAlias>(RobSymbolType.ALIAS, searchUrls);

			// Non-recursive ELEMENT search under one record URL. These components bypass the
			// exclusion set and are not added to _dumpedSymbolUrls.
			var recCompQuery = new Func<string, IEnumerable<RobSymbolRecordComponent>>(
				url => _conn.Rapid.SearchSymbols(new RobSymbolSearchProperties
				{
					BlockUrl = url,
					SymbolTypes = RobSymbolType.ELEMENT
				}).Result.Cast<RobSymbolRecordComponent>()
			);

			// Non-recursive PARAMETER search under one routine URL. Both functions and procedures
			// use it, so each routine in the output costs one extra controller call.
			var paramQuery = new Func<string, IEnumerable<RobSymbolParameter>>(
				url => _conn.Rapid.SearchSymbols(new RobSymbolSearchProperties
				{
					BlockUrl = url,
					SymbolTypes = RobSymbolType.PARAMETER
				}).Result.Cast<RobSymbolParameter>()
			);
			
			// Enumerates declarationsQuery three times, once each for CONST, PERS and VAR. Each
			// pass filters the stored list again rather than searching again. numDimensions is the
			// length of the symbol's dimension array. From additionalSymbols, only elements named
			// "Procedure" are appended, after the searched procedures.
			return new XElement("Symbols",
					new XElement("AtomicTypes",
						from sym in atomicTypesQuery
						select
						new XElement("AtomicType",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("storage", sym.Storage),
							new XAttribute("classification", sym.ClassificationKey),
							new XAttribute("dataType", sym.DataType),
							new XAttribute("valueType", sym.ValueType)
						)
					),
					new XElement("RecordTypes",
						from sym in recordTypesQuery
						select
						new XElement("RecordType",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("storage", sym.Storage),
							new XAttribute("classification", sym.ClassificationKey),
							new XAttribute("valueType", sym.ValueType),
							from rc in recCompQuery(sym.Url)
							select
							new XElement("RecordComponent",
								new XAttribute("name", rc.Name),
								new XAttribute("url", rc.Url),
								new XAttribute("dataType", rc.DataType),
								new XAttribute("typeUrl", rc.TypeUrl)
							)
						)
					),
					new XElement("Aliases",
						from sym in aliasesQuery
						select
						new XElement("Alias",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("dataType", sym.DataType),
							new XAttribute("typeUrl", sym.TypeUrl)
						)
					),
					new XElement("ConstantDeclarations",
						from sym in declarationsQuery
						where sym.Type == RobSymbolType.CONST
						select
						new XElement("ConstantDeclaration",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("dataType", sym.DataType),
							new XAttribute("typeUrl", sym.TypeUrl),
							new XAttribute("storage", sym.Storage),
							new XAttribute("numDimensions", sym.Dimensions.Length)
						)
					),
					new XElement("PersistentDeclarations",
						from sym in declarationsQuery
						where sym.Type == RobSymbolType.PERS
						select
						new XElement("PersistentDeclaration",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("dataType", sym.DataType),
							new XAttribute("typeUrl", sym.TypeUrl),
							new XAttribute("storage", sym.Storage),
							new XAttribute("numDimensions", sym.Dimensions.Length)
						)
					),
					new XElement("VariableDeclarations",
						from sym in declarationsQuery
						where sym.Type == RobSymbolType.VAR
						select
						new XElement("VariableDeclaration",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("dataType", sym.DataType),
							new XAttribute("typeUrl", sym.TypeUrl),
							new XAttribute("storage", sym.Storage),
							new XAttribute("numDimensions", sym.Dimensions.Length)
						)
					),
					new XElement("Functions",
						from sym in functionsQuery
						select
						new XElement("Function",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("dataType", sym.DataType),
							new XAttribute("typeUrl", sym.TypeUrl),
							new XAttribute("storage", sym.Storage),
							new XAttribute("classification", sym.ClassificationKey),
							from p in paramQuery(sym.Url)
							select
							new XElement("Parameter",
								new XAttribute("name", p.Name),
								new XAttribute("url", p.Url),
								new XAttribute("dataType", p.DataType),
								new XAttribute("typeUrl", p.TypeUrl),
								new XAttribute("required", p.Required),
								new XAttribute("paramNum", p.ParameterNum),
								new XAttribute("altParamNum", p.AltParameterNum),
								new XAttribute("transferMode", p.Mode),
								new XAttribute("numDimensions", p.NumDimensions)
							)
						)
					),
					new XElement("Procedures",
						from sym in proceduresQuery
						select
						new XElement("Procedure",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("storage", sym.Storage),
							new XAttribute("classification", sym.ClassificationKey),
							from p in paramQuery(sym.Url)
							select
							new XElement("Parameter",
								new XAttribute("name", p.Name),
								new XAttribute("url", p.Url),
								new XAttribute("dataType", p.DataType),
								new XAttribute("typeUrl", p.TypeUrl),
								new XAttribute("required", p.Required),
								new XAttribute("paramNum", p.ParameterNum),
								new XAttribute("altParamNum", p.AltParameterNum),
								new XAttribute("transferMode", p.Mode),
								new XAttribute("numDimensions", p.NumDimensions)
							)
						),
						from e in additionalSymbols
						where e.Name == "Procedure"
						select e
					),
					new XElement("Traps",
						from sym in trapsQuery
						select
						new XElement("Trap",
							new XAttribute("name", sym.Name),
							new XAttribute("url", sym.Url),
							new XAttribute("storage", sym.Storage),
							new XAttribute("classification", sym.ClassificationKey)
						)
					)
				);
		}

		/// <summary>
		/// Searches with classification key None, as every Dump query does except the Local
		/// procedure search.
		/// </summary>
		IEnumerable<T> GetSymbols<T>(RobSymbolType type, params string[] urls) where T : RobSymbol
		{
			return GetSymbols<T>(type, RobClassificationKey.None, urls);
		}

		IEnumerable<T> GetSymbols<T>(RobSymbolType type, RobClassificationKey key, params string[] urls) where T : RobSymbol
		{
			// Results from each URL are appended in the order the URLs are given, so system-level
			// symbols come before task-level ones.
			List<T> symbols = new List<T>();
			foreach (string url in urls)
			{
				RobSymbolSearchProperties props = new RobSymbolSearchProperties
				{
					SymbolTypes = type,
					BlockUrl = url,
					Recursive = true,
					ClassificationKey = key
				};
				// Cast<T> throws InvalidCastException if the controller returns a symbol that is
				// not a T.
				symbols.AddRange(_conn.Rapid.SearchSymbols(props).Result.Cast<T>());
			}

			// Deferred query over the local list. It is evaluated once by the loop below, and
			// again each time the caller enumerates the result.
			IEnumerable<T> included = from s in symbols
								where !_excludedSymbols.Contains(s.Url)
								select s;
			// Records the URLs of the included symbols during this call, even if the caller never
			// enumerates the result.
			foreach (var s in included)
				_dumpedSymbolUrls.Add(s.Url);

			return included;
		}
	}
}
