using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Document properties used by the task context and the controller text updater, and AST helpers
    /// used by the symbol source, the analyzer and the updater.
    /// </summary>
    public static class ExtensionMethods
    {
        private const string TaskContextKey = "TaskContext";
        private const string DocumentIdKey = "DocumentId";
        private const string ControllerSnapshotKey = "ControllerSnapshot";
        private const string DiskSnapshotKey = "DiskSnapshot";

        #region Document properties
        /// <summary>
        /// The task context the document belongs to, or null when it is not (or no longer) in one.
        /// </summary>
        public static RapidTaskContext RapidTaskContext(this ITextDocument doc)
        {
            return doc.Properties[TaskContextKey] as RapidTaskContext;
        }

        public static string GetDocumentId(this ICodeDocument doc)
        {
            return doc.Properties[DocumentIdKey] as string;
        }

        public static void SetDocumentId(this ICodeDocument doc, string id)
        {
            doc.Properties[DocumentIdKey] = id;
        }

        /// <summary>
        /// The module name the controller knows the document by. Controller documents are keyed by
        /// module name, and a rename on the controller renames the id, so this is the document id.
        /// </summary>
        public static string GetControllerModuleName(this ICodeDocument doc)
        {
            return doc.GetDocumentId();
        }

        /// <summary>
        /// The snapshot last known to equal the controller's text, or null if never set.
        /// </summary>
        public static ITextSnapshot GetControllerSnapshot(this ICodeDocument doc)
        {
            return doc.Properties[ControllerSnapshotKey] as ITextSnapshot;
        }

        public static void SetControllerSnapshot(this ICodeDocument doc, ITextSnapshot snapshot)
        {
            doc.Properties[ControllerSnapshotKey] = snapshot;
        }

        public static void SetControllerSnapshotToCurrent(this ICodeDocument doc)
        {
            doc.SetControllerSnapshot(doc.CurrentSnapshot);
        }

        public static void SetDiskSnapshotToCurrent(this ICodeDocument doc)
        {
            doc.Properties[DiskSnapshotKey] = doc.CurrentSnapshot;
        }

        public static Task<RapidParseData> WaitForCurrentParseData(this ICodeDocument doc)
        {
            return new RapidParseDataAwaiter(doc).ParseDataTask;
        }
        #endregion

        #region AST helpers
        /// <summary>
        /// The first direct child whose Value equals value, or null.
        /// </summary>
        public static IAstNode ChildNode(this IAstNode node, string value)
        {
            return node.Children.FirstOrDefault(c => c.Value == value);
        }

        /// <summary>
        /// The children of ChildNode(value); empty (never null) when there is no such child.
        /// </summary>
        public static IEnumerable<IAstNode> ChildCollection(this IAstNode node, string value)
        {
            var child = node.ChildNode(value);
            return child != null ? child.Children : Enumerable.Empty<IAstNode>();
        }

        /// <summary>
        /// All descendants whose Value equals value, depth-first, each parent before its children.
        /// </summary>
        public static IEnumerable<IAstNode> FindNodesRec(this IAstNode node, string value)
        {
            foreach (var child in node.Children)
            {
                if (child.Value == value)
                    yield return child;
                foreach (var n in child.FindNodesRec(value))
                    yield return n;
            }
        }

        public static bool HasValue(this IAstNode node, string value)
        {
            return node.Value == value;
        }

        /// <summary>
        /// The path from the root down to the deepest node whose half-open range [Start, End) holds
        /// offset. Every child is tested, because children are not always in source order. Empty
        /// when the root does not hold offset.
        /// </summary>
        public static IEnumerable<IAstNode> TraverseTo(this IAstNode root, int offset)
        {
            var path = new List<IAstNode>();
            var node = Contains(root, offset) ? root : null;
            while (node != null)
            {
                path.Add(node);
                node = node.Children.FirstOrDefault(c => Contains(c, offset));
            }
            return path;
        }

        private static bool Contains(IAstNode node, int offset)
        {
            return node != null && node.StartOffset.HasValue && node.EndOffset.HasValue
                && node.StartOffset.Value <= offset && offset < node.EndOffset.Value;
        }

        /// <summary>
        /// A recursive dump of the AST: Value, offsets and children.
        /// </summary>
        public static XElement ToXml(this IAstNode node)
        {
            return new XElement("Node",
                new XAttribute("value", node.Value ?? ""),
                node.StartOffset.HasValue ? new XAttribute("start", node.StartOffset.Value) : null,
                node.EndOffset.HasValue ? new XAttribute("end", node.EndOffset.Value) : null,
                node.Children.Select(c => c.ToXml()));
        }
        #endregion
    }
}
