// Stand-in for the text framework (not the real library): token tags, taggers and tagger providers.
using System.Collections.Generic;
using ActiproSoftware.Text.Lexing;

namespace ActiproSoftware.Text.Tagging
{
    public interface ITag
    {
    }

    public interface ITokenTag : ITag
    {
        IToken Token { get; }
        IClassificationType ClassificationType { get; }
    }

    public interface ITagger<out T> where T : ITag
    {
        IEnumerable<T> GetTags(ITextSnapshot snapshot);
    }

    public interface ICodeDocumentTaggerProvider
    {
        ITagger<T> GetTagger<T>(ICodeDocument document) where T : ITag;
    }
}

namespace ActiproSoftware.Text.Tagging.Implementation
{
    internal sealed class TokenTag : ITokenTag
    {
        public IToken Token { get; set; }
        public IClassificationType ClassificationType { get; set; }
    }

    // Tags every token of a snapshot (as the document language's lexer produces them) with ClassifyToken's result.
    public class TokenTagger : ITagger<ITokenTag>
    {
        /// <summary>
        /// The document argument is ignored in this stub; tags come only from the snapshot handed
        /// to GetTags.
        /// </summary>
        public TokenTagger(ICodeDocument document)
        {
        }

        public virtual IClassificationType ClassifyToken(IToken token)
        {
            return null;
        }

        public IEnumerable<ITokenTag> GetTags(ITextSnapshot snapshot)
        {
            var reader = snapshot.GetReader(0);
            while (reader.Token != null)
            {
                yield return new TokenTag { Token = reader.Token, ClassificationType = ClassifyToken(reader.Token) };
                if (!reader.GoToNextToken())
                    break;
            }
        }
    }

    public class TaggerProviderBase<TTagger> where TTagger : class
    {
        protected TaggerProviderBase()
        {
        }
    }
}
