/*
 * Maps a one-based controller position into the editor's current text by tracking its offset from
 * the controller snapshot; on any failure it returns the untranslated zero-based position.
 */
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;

namespace RobotStudio.Services.Rapid
{
	public static class RapidDocumentUtils
	{
		public static TextPosition TranslateRobPos(ICodeDocument doc, RobPos ctrlPos)
		{
			var res = new TextPosition(ctrlPos.Line - 1, ctrlPos.Column - 1);

			try
			{
				var ctrlSnapshot = doc.GetControllerSnapshot();
				var trackCtrlTxt = new TextSnapshotOffset(ctrlSnapshot,
					ctrlSnapshot.PositionToOffset(res));

				res = trackCtrlTxt.TranslateTo(
					doc.CurrentSnapshot,
					TextOffsetTrackingMode.Default).Position;
			}
			catch
			{
			}

			return res;
		}

	}
}
