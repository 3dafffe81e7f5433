using System;
using System.Threading.Tasks;
using ActiproSoftware.Text.Parsing;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Parser request target that returns an awaitable Task. This can be
    /// useful for supporting an async/await pattern.
    /// </summary>
    internal class RapidParseTarget : IParseTarget
    {
        #region Constructors
        public RapidParseTarget()
        {
            _guid = Guid.NewGuid();
            _tcs = new TaskCompletionSource<RapidParseData>();
        }
        #endregion

        #region NotifyParseComplete
        /// <summary>
        /// Notifies the target that parsing is complete.
        /// </summary>
        /// <param name="request">The IParseRequest instance associated with the parse completion.</param>
        /// <param name="result">The result of the parse request.</param>
        public void NotifyParseComplete(IParseRequest request, IParseData result)
		{
            // SetResult throws if called twice, so this target must receive only one completion.
            // The cast assumes the parser produces RapidParseData.
            _tcs.SetResult((RapidParseData)result);
		}
		#endregion

        #region UniqueId

        private Guid _guid;
        private TaskCompletionSource<RapidParseData> _tcs;

        /// <summary>
        /// Gets the unique identifier for the target.
        /// </summary>
        /// <value>A Guid.</value>
        public Guid UniqueId
        {
            get { return _guid; }
        }
        #endregion

        public Task<RapidParseData> CompletionTask
        {
            get { return _tcs.Task; }
        }

    }
}
