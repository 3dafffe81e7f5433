/*
 * Pushes the editor's RAPID module text to the controller, either as the whole module or as one
 * replaced range. ApplyChangesToController holds Edit mastership, clears the module's breakpoints,
 * sends the text and records the applied snapshot as the controller snapshot. It then re-sets each
 * breakpoint on its line, translated from the old controller snapshot into the new one. For range
 * updates, DiffController finds the changed span and SetTextRangeToController widens it through up
 * to three attempts. The final overload turns the chosen offsets into one-based controller
 * positions with IndexToPos.
 */
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid
{
	[ExcludeFromCodeCoverage]
	public static class ControllerTextUpdater
	{
		/// <summary>
		/// Applies the document's current snapshot.
		/// </summary>
		public static async Task<RobSetTextResult> ApplyChangesToController(ICodeDocument doc, bool setFullText)
		{
			return await ApplyChangesToController(doc.CurrentSnapshot, setFullText);
		}

		/// <summary>
		/// An exception from setting the text is held until breakpoints are restored, then
		/// rethrown; a null result, which range mode returns when the texts already match, leaves
		/// the controller snapshot unchanged.
		/// </summary>
		public static async Task<RobSetTextResult> ApplyChangesToController(ITextSnapshot applySnapshot, bool setFullText)
		{
			var doc = (ICodeDocument)applySnapshot.Document;
			var tskCtx = doc.RapidTaskContext();
			var conn = tskCtx.RobControllerConnection;

			return await conn.Mastership.ExecuteWithResourceAsync(
				RobMastershipResource.Edit,
				async () =>
				{
					var taskName = tskCtx.TaskUrl.TaskName;
					var moduleName = doc.GetControllerModuleName();
					// Captured before the update because breakpoint positions refer to this older
					// controller text and are translated from it afterwards.
					var oldCtrlSnapshot = doc.GetControllerSnapshot();

					// save off breakpoints before making the change
					var dbg = RapidDebugger.GetDebugger(conn);
					var breakpoints = dbg.GetModuleBreakpoints(tskCtx.TaskUrl.TaskName, moduleName).ToArray();

					// Breakpoints are cleared before the text changes; a failure on one breakpoint
					// is ignored so the remaining ones and the update still proceed.
					foreach (var b in breakpoints)
					{
						try
						{
							await conn.Rapid.ClearBreakpoint(taskName, moduleName, b.Range.StartPos);
						}
						catch
						{
							// do nothing
						}
					}

					Exception setException = null;
					RobSetTextResult setTextResult = null;

					try
					{
						if (setFullText)
						{
							var txt = applySnapshot.GetText(LineTerminator.Newline);
							setTextResult =
								await conn.Rapid.SetModuleText(
									taskName, moduleName, txt);
						}
						else
						{
							setTextResult =
								await SetTextRangeToController(doc, applySnapshot);
						}

						if (setTextResult != null)
						{
							// From here on, diffs and position translations treat applySnapshot as
							// the text the controller holds.
							doc.SetControllerSnapshot(applySnapshot);

							// The update can rename the module, so the breakpoint calls below must
							// use the returned name.
							if (setTextResult.NewModuleName != null)
							{
								moduleName = setTextResult.NewModuleName;
							}
						}
					}
					catch (Exception ex)
					{
						setException = ex;
					}

					// reestablish the breakpoints
					foreach (var b in breakpoints)
					{
						var p = b.Range.StartPos;
						var oldCtrlPos = new TextSnapshotOffset(oldCtrlSnapshot,
							oldCtrlSnapshot.PositionToOffset(
								new TextPosition(p.Line - 1, p.Column - 1)));

						// If the set failed, the controller snapshot is still the old one, so the
						// breakpoint keeps its original line.
						var newCtrlPos = oldCtrlPos
							.TranslateTo(doc.GetControllerSnapshot(),
							TextOffsetTrackingMode.Default).Position;

						var bpLine = newCtrlPos.Line + 1;

						try
						{
							// Only the translated line is kept; the breakpoint is re-set at column
							// 0 of that line.
							await conn.Rapid.SetBreakpoint(taskName, moduleName,
								new RobPos(bpLine, 0));
						}
						catch
						{
							// do nothing
						}
					}

					if (breakpoints.Length > 0)
					{
						await tskCtx.UpdateBreakpoints();
					}

					if (setException != null)
					{
						throw setException;
					}

					return setTextResult;
				}
				);
		}

		/// <summary>
		/// Tries three ways to pick a replacement range and returns the first non-null result.
		/// Exceptions in the first two attempts fall through to the next.
		/// </summary>
		private static async Task<RobSetTextResult> SetTextRangeToController(
			ICodeDocument doc, ITextSnapshot applySnapshot)
		{
			var ctrlText =
				doc.GetControllerSnapshot().GetText(LineTerminator.Newline);
			var editorText = applySnapshot.GetText(LineTerminator.Newline);

			int editorStart, editorLength;
			int ctrlStart, ctrlLength;

			DiffController(editorText, ctrlText, out editorStart, out editorLength,
				out ctrlStart, out ctrlLength);

			// DiffController reports equal texts as -1 starts with zero lengths; null tells the
			// caller nothing was sent.
			if (editorStart == -1 && editorLength == 0 &&
				ctrlStart == -1 && ctrlLength == 0)
			{
				return null;
			}

			var editorReader = applySnapshot.GetReader(editorStart);

			try
			{
				// First attempt: a pure insertion ending in a newline is sent as an End-mode
				// append.
				if (ctrlLength == 0 &&
					editorLength > 0 &&
					editorText[editorStart + editorLength - 1] == '\n')
				{
					var ctrlOffset = editorStart - 1;
					var ctrlEndOffset = ctrlOffset + editorLength;
					var setTextResult = await SetTextRangeToController(doc,
						editorText, editorStart, editorLength,
						ctrlText, ctrlStart, ctrlLength,
						ctrlOffset, ctrlEndOffset,
						RobReplaceMode.End);
					if (setTextResult != null)
					{
						return setTextResult;
					}
				}
			}
			catch
			{
				// do nothing
			}

			editorReader = applySnapshot.GetReader(editorStart);
			try
			{
				// Second attempt: bounds the range by LList tokens. It starts at the token after
				// the previous LList and ends at the token before the next LList after the change.
				if (editorReader.GoToPreviousTokenWithId(RapidParser.TokenIds.LList))
				{
					editorReader.GoToNextToken();
				}

				var ctrlOffset = editorReader.Token.StartOffset;
				editorReader.Offset = editorStart + editorLength;

				if (!(editorReader.Token == null ||
					  editorReader.Token.Id == RapidParser.TokenIds.LList))
				{
					editorReader.GoToNextTokenWithId(RapidParser.TokenIds.LList);
				}

				editorReader.GoToPreviousToken();

				var ctrlEndOffset = editorReader.Token.EndOffset;

				var setTextResult = await SetTextRangeToController(doc,
					editorText, editorStart, editorLength,
					ctrlText, ctrlStart, ctrlLength,
					ctrlOffset, ctrlEndOffset,
					RobReplaceMode.Range);
				if (setTextResult != null)
				{
					return setTextResult;
				}
			}
			catch
			{
				// do nothing
			}

			// Third attempt: an empty change that starts exactly at a token preceded by whitespace
			// or a newline is widened one character back in both texts. For example, start 10 and
			// length 0 become start 9 and length 1.
			editorReader = applySnapshot.GetReader(editorStart);
			if (editorReader.Token.StartOffset == editorStart &&
				editorLength == 0)
			{
				var prevToken = editorReader.ReadTokenReverse();
				if (prevToken.Id == RapidParser.TokenIds.WhiteSpace ||
					prevToken.Id == RapidParser.TokenIds.NewLine)
				{
					ctrlStart--;
					editorStart--;
					ctrlLength++;
					editorLength++;
				}
			}

			// Parent node values the enclosing node climbs through, so the replaced range takes in
			// the whole surrounding argument or expression.
			var scopeContextsList =
				new System.Collections.Generic.HashSet<string>
				{
					"RequiredArg",
					"AddSub",
					"MulDiv",
					"Aggregate",
					"="
				};

			var rapidParseData = (RapidParseData)doc.ParseData;
			if (rapidParseData != null && rapidParseData.Ast != null)
			{
				// Both lists are node paths to the first and last changed characters. Zipping them
				// pairwise and keeping the last equal pair yields their deepest common node; a
				// zero length uses editorStart for both ends.
				var startNodes = rapidParseData.Ast.TraverseTo(editorStart);
				var endNodes =
					rapidParseData.Ast.TraverseTo(editorStart +
						editorLength - (editorLength == 0 ? 0 : 1));

				var sharedNodes = startNodes.Zip(endNodes,
						(a, b) => new Tuple<IAstNode, IAstNode>(a, b))
					.Where(t => t.Item1 == t.Item2);

				var sharedNode = sharedNodes.LastOrDefault();

				if (sharedNode != null)
				{
					var useNode = sharedNode.Item1;

					// List nodes are lifted to the node that owns the list before the scope climb.
					if (useNode.Value == "ArgumentList")
					{
						useNode = useNode.Parent;
					}

					if (useNode.Value == "StatementList")
					{
						useNode = useNode.Parent;
					}

					while (useNode.Parent != null &&
						   scopeContextsList.Contains(useNode.Parent.Value))
					{
						useNode = useNode.Parent;
					}

					return await SetTextRangeToController(doc,
						editorText, editorStart, editorLength,
						ctrlText, ctrlStart, ctrlLength,
						useNode.StartOffset.Value, useNode.EndOffset.Value,
						RobReplaceMode.Range);
				}
			}

			// Reached when there is no parse tree or no common node.
			throw new Exception();
		}

		/// <summary>
		/// In Range mode, ctrlStart is shifted by the distance the chosen range extends beyond the
		/// diff. For example, editorStart 20, editorLength 5, ctrlStart 20, ctrlLength 3 and
		/// offsets 15–30 give startDelta -5 and lengthDelta 10. That yields controller indexes 15
		/// to 27, with the end inclusive, replaced by 15 editor characters.
		/// </summary>
		private static async Task<RobSetTextResult> SetTextRangeToController(
			ICodeDocument doc,
			string editorText, int editorStart, int editorLength,
			string ctrlText, int ctrlStart, int ctrlLength,
			int startOffset, int endOffset, RobReplaceMode replaceMode)
		{
			var tskCtx = doc.RapidTaskContext();
			var conn = tskCtx.RobControllerConnection;

			var newStart = startOffset;
			var newLength = endOffset - newStart;

			if (replaceMode != RobReplaceMode.Range)
			{
				// Non-Range modes accept only a pure insertion whose sent length equals the
				// inserted length.
				if (ctrlLength != 0 || (newLength != editorLength))
				{
					throw new ArgumentException();
				}
			}

			var startDelta = newStart - editorStart;
			var lengthDelta = newLength - editorLength;

			// End mode leaves the start as a default RobPos, and Start mode leaves the end as a
			// default RobPos.
			var ctrlRange = new RobPosExt(
				replaceMode == RobReplaceMode.End ? new RobPos() :
					IndexToPos(ctrlText, ctrlStart + startDelta),
				replaceMode == RobReplaceMode.Start ? new RobPos() :
					IndexToPos(ctrlText, ctrlStart +
						(ctrlLength - 1) + startDelta + lengthDelta));

			var ctrlNewSubText = editorText.Substring(newStart, newLength);
			var queryMode = RobQueryMode.None;

			return await conn.Mastership.ExecuteWithResourceAsync(
				RobMastershipResource.Edit,
				async () =>
				{
					var taskName = tskCtx.TaskUrl.TaskName;
					var moduleName = doc.GetControllerModuleName();

					return await conn.Rapid.SetTextRange(taskName, moduleName,
						replaceMode, ctrlRange, ctrlNewSubText, queryMode);
				});
		}

		/// <summary>
		/// First skips equal leading and trailing lines, counting each '\n', then narrows to
		/// characters inside the remaining span. For editor "a\nbX\nc" against controller
		/// "a\nb\nc", the result is start 3, editorLength 1 and ctrlLength 0: an insertion of 'X'.
		/// </summary>
		private static void DiffController(string editorText, string ctrlText,
			out int editorStart, out int editorLength,
			out int ctrlStart, out int ctrlLength)
		{
			editorStart = ctrlStart = -1;
			editorLength = ctrlLength = 0;

			var editorLines = editorText.Split('\n');
			var ctrlLines = ctrlText.Split('\n');

			var minLines = Math.Min(editorLines.Length, ctrlLines.Length);
			var minLength = Math.Min(editorText.Length, ctrlText.Length);
			var lengthOffset = 0;

			var trimOffsetS = 0;
			for (; trimOffsetS < minLines &&
				   editorLines[trimOffsetS] == ctrlLines[trimOffsetS];
				trimOffsetS++)
			{
				lengthOffset += editorLines[trimOffsetS].Length + 1;
			}

			var trimOffsetE1 = editorLines.Length - 1;
			var trimOffsetE2 = ctrlLines.Length - 1;

			var editorEnd = editorText.Length;
			var ctrlEnd = ctrlText.Length;

			for (; trimOffsetE1 >= trimOffsetS &&
				   trimOffsetE2 >= trimOffsetS &&
				   editorLines[trimOffsetE1] == ctrlLines[trimOffsetE2];
				trimOffsetE1--, trimOffsetE2--)
			{
				editorEnd -= editorLines[trimOffsetE1].Length + 1;
				ctrlEnd -= ctrlLines[trimOffsetE2].Length + 1;
			}

			// Character refinement runs only when both texts still have unmatched middle lines.
			if (trimOffsetS <= trimOffsetE1 && trimOffsetS <= trimOffsetE2)
			{
				for (; lengthOffset < minLength &&
					   editorText[lengthOffset] == ctrlText[lengthOffset];
					lengthOffset++);
				// Turns the ends into indexes of the last character before the backward
				// character scan.
				editorEnd--;
				ctrlEnd--;
				for (; editorEnd >= lengthOffset &&
					   ctrlEnd >= lengthOffset &&
					   editorText[editorEnd] == ctrlText[ctrlEnd];
					editorEnd--, ctrlEnd--) ;
			}

			editorLength = editorEnd - lengthOffset + 1;
			ctrlLength = ctrlEnd - lengthOffset + 1;

			// For equal texts such as "ab", lengthOffset ends at 3, past the shorter length 2, so
			// both starts become -1 and both lengths 0.
			editorStart = ctrlStart = (lengthOffset == 0 ||
			                           lengthOffset < minLength) ? lengthOffset : -1;
		}

		/// <summary>
		/// idx may equal text.Length; a larger idx reads past the end and throws.
		/// </summary>
		private static RobPos IndexToPos(string text, int idx)
		{
			int i, line = 0, lineStart = 0;

			// Counts newlines before idx; lineStart is the index just after the latest one. In
			// "ab\ncd", idx 4 gives (2, 2).
			for (i = 0; i < idx; i++)
			{
				if (text[i] == '\n')
				{
					line++;
					lineStart = i + 1;
				}
			}

			var column = idx - lineStart;
			return new RobPos(line + 1, column + 1);
		}

	}
}
