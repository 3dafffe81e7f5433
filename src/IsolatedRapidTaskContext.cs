/*
 * Gives each document its own task context that reuses a source context's task URL and symbols
 * while overlaying the module symbols of its own documents. GetRapidTaskContext keeps one instance
 * per system id, task URL and document id in a static case-insensitive cache. Each instance
 * rebuilds its symbol table whenever the source's table changes. It leaves the cache and
 * unsubscribes when its last document is released. GetDefaultSourceContext picks a source context
 * for a file path from the SYS configuration, falling back to the motion task.
 */
using ActiproSoftware.Text.Lexing;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi.Retained;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid
{
	public class IsolatedRapidTaskContext : RapidTaskContext
	{
		#region constructor
		RapidTaskContext _sourceContext;

		static Dictionary<string, IsolatedRapidTaskContext> _storedTaskContext =
			new Dictionary<string, IsolatedRapidTaskContext>(
				StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Sets the connection after the public constructor has wired up the source subscription.
		/// </summary>
		IsolatedRapidTaskContext(RobControllerConnection conn,
			RapidTaskContext sourceContext)
			: this(sourceContext)
		{
			SetConnection(conn);
		}

		public IsolatedRapidTaskContext(RapidTaskContext sourceContext)
			: base(sourceContext.SymbolTable, sourceContext.TaskUrl)
		{
			_sourceContext = sourceContext;
			// This keeps the source context holding this one until it is dropped from the store.
			_sourceContext.SymbolTableChanged += _sourceContext_SymbolTableChanged;
		}
		#endregion

		#region clear-task-context-at-disposed
		protected override void OnLastDocumentReleased()
		{
			base.OnLastDocumentReleased();

			// The cache key is not stored on the instance, so it is found by scanning for this
			// value.
			var key = _storedTaskContext.FirstOrDefault(kv =>
				kv.Value == this).Key;

			if (key != null)
			{
				_storedTaskContext.Remove(key);
				_sourceContext.SymbolTableChanged -= _sourceContext_SymbolTableChanged;
			}
		}
		#endregion

		public override Task BaseSymbolTableComplete =>
			_sourceContext.BaseSymbolTableComplete;

		void _sourceContext_SymbolTableChanged(object sender, EventArgs e)
		{
			var sourceSymbolTable = _sourceContext.SymbolTable;

			// Layers each open document's module symbols onto the source table, so the result
			// differs from the source only for this context's documents.
			foreach (var doc in GetCodeDocuments())
			{
				var data = (RapidParseData)doc.ParseData;
				if (data != null && !string.IsNullOrEmpty(data.ModuleSymbolName))
				{
					var taskModulePath = TaskUrl + "/" + data.ModuleSymbolName;

					sourceSymbolTable = sourceSymbolTable.SetDocumentSymbols(
						doc.GetDocumentId(),
						data.Symbols.Values,
						taskModulePath);
				}
			}

			SymbolTable = sourceSymbolTable;
		}

		public static IsolatedRapidTaskContext GetRapidTaskContext(
			RobControllerConnection conn, RapidTaskContext sourceContext,
			string docId)
		{
			// maintain a singleton of these context objects
			// the rapid task context objects will essentially
			// be a shallow copy of everything that is in the
			// source context and will get updated when that
			// context changes.

			var key = conn.ControllerInfo.SystemId + "/" +
				sourceContext.TaskUrl + docId;

			IsolatedRapidTaskContext ret;
			if (!_storedTaskContext.TryGetValue(key, out ret))
			{
				ret = new IsolatedRapidTaskContext(conn, sourceContext);
				_storedTaskContext.Add(key, ret);
			}

			return ret;
		}

		public static async Task<RapidTaskContext> GetDefaultSourceContext(
			RobControllerConnection conn, string filePath)
		{
			#region find-associated-task-if-path-maps-to-controller

			// to determine context of the module we are in test if it
			// maps to a sys.cfg entry. If it does then we can associate
			// it to a task.
			try
			{
				RapidTaskContext associatedTaskCtx = null;

				var domain = await conn.GetRetained().GetCfgDomain("SYS");
				foreach (var values in
					domain.Types["CAB_TASK_MODULES"]
					.Instances.Select(i => i.GetValues()))
				{
					string file;

					if (values.TryGetValue("File", out file))
					{
						// Colons are dropped, the '/' segments are trimmed and joined with the
						// platform separator, and the result is matched as a case-insensitive
						// suffix of the full file path.
						var relativePath = System.IO.Path.Combine(file.Replace(":", "").
							Split('/').Select(s => s.Trim()).ToArray());

						if (System.IO.Path.GetFullPath(filePath).
							EndsWith(relativePath, StringComparison.OrdinalIgnoreCase))
						{
							string taskName;
							if (values.TryGetValue("Task", out taskName) &&
								!string.IsNullOrEmpty(taskName))
							{
								associatedTaskCtx = 
									ControllerSymbolManager.GetTaskContext(
										conn,
										taskName);
							}
							// Stops at the first matching file entry; if it has no Task value, the
							// code falls back to the motion task.
							break;
						}
					}
				}

				if (associatedTaskCtx != null)
				{
					return associatedTaskCtx;
				}
			}
			catch (Exception ex)
			{
				// Configuration failures are logged and the motion-task fallback is used.
				DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex, false);
			}
			#endregion

			var tasks = await conn.Rapid.GetTaskPanel();
			var motionTask = tasks.FirstOrDefault(t => t.IsMotionTask);
			// With no motion task, an empty RapidTaskContext is returned.
			return motionTask != null ? ControllerSymbolManager.GetTaskContext(conn, motionTask.Name) : new RapidTaskContext();
		}
	}
}
