/*
 * Wraps an underlying object as a project tree node and builds its children from it. The
 * constructor stores the source and, unless loading is deferred, passes it straight to
 * MatchesSource. MatchesSource replaces the stored source and rebuilds the child list through
 * GetChildItems, so the node always reflects the last object it accepted. Validate pairs a browse
 * object with the name that GetName derives from that current source.
 */
using System.Collections.Generic;

namespace Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers
{
    internal abstract class FileItemBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
        where _UnderlyingType : class
        where _IconIndexType : struct
        where _TargetType : INamedResource
    {
        protected _UnderlyingType source;

        /// <summary>
        /// With deferLoad set, no children exist until a later MatchesSource call supplies an
        /// object of the underlying type.
        /// </summary>
        protected FileItemBase(_ProjectType project, string shortName, _IconIndexType iconIndex, _IconIndexType expandedIconIndex, IProjectBuilder<_ProjectType> builder, _UnderlyingType source, bool deferLoad = false) : base(project, builder, true)
        {
            Source = ItemCategory.General;
            ShortName = shortName;
            Metadata = iconIndex;
            ExpandedIconIndex = expandedIconIndex;
            this.source = source;
            if (!deferLoad)
                MatchesSource(source);
        }

        public override bool MatchesSource(object obj)
        {
            // Any other type, or null, yields false and leaves both the stored source and the
            // children as they were.
            var item = obj as _UnderlyingType;
            if (item == null)
                return false;
            source = item;
            // GetChildItems may return null; it becomes an empty array, so UpdateChildren always
            // gets a sequence and a node with no children is emptied rather than skipped.
            UpdateChildren(GetChildItems(item) ?? new BuildRequest3[0]);
            return true;
        }

        protected abstract string GetName(_UnderlyingType item);

        public override BrowseObjectBase Validate()
        {
            // GetName reads whatever source was last accepted, so after a MatchesSource call the
            // displayed name follows the new object.
            return new ItemSet(CreateBrowseObjectInstance(), GetName(source), ShortName);
        }

        protected virtual BrowseObject CreateBrowseObjectInstance()
        {
            return new BrowseObject(this);
        }

        protected abstract IEnumerable<BuildRequest3> GetChildItems(_UnderlyingType item);

        public class BrowseObject
        {
            private readonly FileItemBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> _Item;

            public BrowseObject(FileItemBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> sourceFileItem)
            {
                _Item = sourceFileItem;
            }
        }
    }
}
