using System.Security;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Utility;

namespace RobotStudio.Services.Rapid.Language
{
    // NOTE: Needs to be public for Generic<> versions to be handled correctly
    public class RapidTokenTaggerProvider : TaggerProviderBase<RapidTokenTagger>, ICodeDocumentTaggerProvider
    {
        #region Constructors
        public RapidTokenTaggerProvider()
        {
        }
        #endregion

        #region RapidTaggerFactory
        /// <summary>
        /// Binds the document so the tagger can be created through a parameterless delegate by
        /// GetOrCreateSingleton.
        /// </summary>
        public class RapidTaggerFactory
        {
            ICodeDocument _document;
            
            internal RapidTaggerFactory(ICodeDocument document)
            {
                _document = document;
            }

            public RapidTokenTagger CreateTagger()
            {
                return new RapidTokenTagger(_document);
            }
        }

        #endregion

        #region GetTagger<T>
        /// <summary>
        /// Returns tagger of the requested type.
        /// </summary>
        /// <param name="document">The CodeDocument instance to return a tagger for.</param>
        /// <typeparam name="T">The type of tagger to return (must be assignable from RapidTokenTagger).</typeparam>
        /// <returns>An ITagger or null.</returns>
        public ITagger<T> GetTagger<T>(ICodeDocument document) where T : ITag
        {
            // Returns a tagger only when the requested type can be served by RapidTokenTagger;
            // otherwise returns null.
            if (typeof(ITagger<T>).IsAssignableFrom(typeof(RapidTokenTagger)))
            {
                var factory = new RapidTaggerFactory(document);
                // The key is always ITagger<ITokenTag> whatever T is, so one tagger instance per
                // document serves every compatible request.
                return document.Properties.GetOrCreateSingleton(typeof(ITagger<ITokenTag>),
                    new PropertyDictionary.Creator<RapidTokenTagger>(factory.CreateTagger)) as ITagger<T>;
            }

            return null;
        }
        #endregion
    }
}
