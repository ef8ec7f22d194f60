/*
 * Turns a project code model into trees of source-file and module nodes and stores them, with
 * compiler-flag tables, in a binary cache that can be loaded back. CacheBuilder collects the root
 * items and all items from the code model, groups them by source-file category, arranges them, and
 * converts each into CacheNode objects. CachedProfile.WriteTo writes a fixed sequence through
 * CacheWriter: a signature, a version, the source directory, the path context, the flags, three
 * byte blocks, then three node sets. ReadFrom must consume the same fields in the same order
 * through CacheReader, where each int is four bytes and each string or block has a length prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using static GalleRio.CppEngine.JalsaVioProfile;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;

// ReSharper disable InconsistentNaming

class CacheFile
{
	public static CachedProfile FromBytes(byte[] data)
	{
		var profile = new CachedProfile();
		profile.ReadFrom(data);
		return profile;
	}

	/// <summary>
	/// Returns null when the file does not exist, instead of throwing, so callers must check for a
	/// missing cache.
	/// </summary>
	public static CachedProfile LoadFromFile(string path)
	{
		if (!File.Exists(path))
			return null;

		using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			byte[] data = new byte[(int) stream.Length];
			stream.Read(data, 0, data.Length);
			return FromBytes(data);
		}
	}

	/// <summary>
	/// Holds the inputs for one cache build; Build can be called after construction with no other
	/// setup.
	/// </summary>
	public class CacheBuilder
	{
		ItemNode.ICodeModelProvider codeModel;
		readonly JalsaVioData.CompilerFlagsTable flagsTable;
		readonly IFileSystemEditor fileSystem;
		readonly CompilerFlagsForJalsaVio compilerFlags;
		readonly SourceFileCategoryConfig categoryMatcher;
		readonly KernelSourcePaths paths;
		public CacheBuilder(ItemNode.ICodeModelProvider codeModel, JalsaVioData.CompilerFlagsTable flagsTable, CompilerFlagsForJalsaVio compilerFlags, IFileSystemEditor fileSystem, SourceFileCategoryConfig categoryMatcher, KernelSourcePaths paths)
		{
			this.codeModel = codeModel;
			this.flagsTable = flagsTable;
			this.fileSystem = fileSystem;
			this.compilerFlags = compilerFlags;
			this.categoryMatcher = categoryMatcher;
			this.paths = paths;
		}

		public CachedProfile Build()
		{
			// The casts require the code model to be both a CodeModelHolder and an ItemNode. Root
			// items are the inputs of the graph's commands followed by the model's own child
			// items.
			var rootItems = ((ItemNode.CodeModelHolder) codeModel).Graph.Commands.Select(x => x.Input).Concat(((ItemNode) codeModel).ChildItems).ToList();

			// Extends the root items with each module's child items and the rule inputs of its
			// command, so SecondaryNodes covers a superset of PrimaryNodes.
			var allItems = rootItems.Concat(codeModel.Modules.SelectMany(x => x.ChildItems.Concat(x.Command.Inputs.Select(y => y.Rule.Input)))).ToList();

			// When compilerFlags is null, CompilerFlags stays null; it is written as a count of
			// zero and read back as an empty array.
			return new CachedProfile(paths) {PrimaryNodes = BuildNodeSet(rootItems), SecondaryNodes = BuildNodeSet(allItems), ExternalNodes = BuildModuleNodes(codeModel.Modules), SourceDirectory = codeModel.KernelRelease.LocalSourceDirectory, DataBlock = new JalsaVioDataBlock() {Data = flagsTable.Data.ToArray(), ArgumentTable = flagsTable.Arguments.ToArray(), StringTable = flagsTable.Strings.ToArray()}, CompilerFlags = this.compilerFlags?.AllFlags};
		}

		CachedProfile.CacheNodeSet BuildModuleNodes(List<ItemNode.ModuleNode> modules)
		{
			var arranged = Arrange(modules.Cast<BuildRequest3>());
			return new CachedProfile.CacheNodeSet() {Primary = ToCacheNodes(arranged), Secondary = ToCacheNodes(modules.Cast<BuildRequest3>().ToArray())};
		}

		CategoryGroup[] GroupByCategory(SourceItem[] items)
		{
			var groups = new Dictionary<string, CategoryGroup>();
			// Items whose file name matches no configured category all land in this single
			// fallback category.
			SourceFileCategory fallbackCategory = SourceFileCategory.MakeFallbackCategory(12);

			foreach (SourceItem item in items)
			{
				SourceFileCategory category = categoryMatcher.FindCategory(PathHelper.GetFileName(item.Label)) ?? fallbackCategory;
				// Groups are keyed by FilterName, so two categories with the same filter name
				// share one group, headed by the first one seen.
				if (!groups.TryGetValue(category.FilterName, out CategoryGroup group))
					group = groups[category.FilterName] = new CategoryGroup(category);
				group.Items.Add(item);
			}
			// OrderBy is stable, so groups with equal Priority keep the order in which their first
			// item appeared.
			return groups.Values.OrderBy(x => x.Category.Priority).ToArray();
		}

		BuildRequest3[] Arrange(IEnumerable<BuildRequest3> items)
		{
			// If the arranged result has exactly one visible item, the items are returned flat in
			// their original order instead.
			BuildRequest3[] arranged = SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.ArrangeItems(items, null, null, null);
			if (SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.CountVisibleItems(arranged) == 1)
				return items.ToArray();
			return arranged;
		}

		CachedProfile.CacheNodeSet BuildNodeSet(IEnumerable<ChildItemNode> nodes, string baseDirectory = null)
		{
			// Sorting by full path first makes each group's items, and the flat Secondary list,
			// come out in path order.
			SourceItem[] items = nodes.OrderBy(x => x.FullPath).Select(x => new SourceItem(x)).ToArray();
			var groups = GroupByCategory(items).Select(ArrangeGroup).ToArray();

			// Secondary is every item arranged together with no categories; Primary is one
			// collapsed group node per category, in priority order.
			return new CachedProfile.CacheNodeSet() {Secondary = ToCacheNodes(Arrange(System.Linq.Enumerable.Cast<BuildRequest3>(items))), Primary = groups.Select(ToGroupNode).ToArray()};
		}
		CachedProfile.CacheNode ToCacheNode(BuildRequest3 item)
		{
			// Source items become named leaves, folders become expanded groups, and modules become
			// file nodes. A module's children are a full node set built recursively from its
			// command inputs and child items.
			switch (item)
			{
				case SourceItem source:
					return new CachedProfile.CacheLeafNode() {Name = source.Label};
				case SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FolderGroupNode folder:
					return new CachedProfile.CacheGroupNode() {IsExpanded = true, Name = folder.RelativePath, Items = ToCacheNodes(folder.ChildItems)};
				case ItemNode.ModuleNode module:
					var modulePath = module.Command.Output.FullPath;
					return new CachedProfile.CacheFileNode() {Name = modulePath, Children = BuildNodeSet(module.Command.Inputs.Select(x => x.Rule.Input).Concat(module.ChildItems), PathHelper.GetDirectoryName(modulePath))};
			}

			// Any other item type, or a null item, ends the conversion with an exception.
			throw new Exception("Invalid serialized object type: " + item?.GetType());
		}
		CachedProfile.CacheNode[] ToCacheNodes(BuildRequest3[] items)
		{
			return items.Select(ToCacheNode).ToArray();
		}

		KeyValuePair<SourceFileCategory, BuildRequest3[]> ArrangeGroup(CategoryGroup group)
		{
			return new KeyValuePair<SourceFileCategory, BuildRequest3[]>(group.Category, Arrange(group.Items.Cast<BuildRequest3>()));
		}

		CachedProfile.CacheGroupNode ToGroupNode(KeyValuePair<SourceFileCategory, BuildRequest3[]> group)
		{
			return new CachedProfile.CacheGroupNode()
			{
				IsExpanded = false, Name = group.Key.FilterName,
				Items = ToCacheNodes(group.Value)
			};
		}

		/// <summary>
		/// Wraps a child node so it can go through arranging; its label and unique ID are both the
		/// node's full path.
		/// </summary>
		public class SourceItem : IProjectItem, BuildRequest3
		{
			readonly ChildItemNode node;

			public string Label => Location.FullPath;

			public ChildItemNode Location => node;

			public SourceItem(ChildItemNode node)
			{
				this.node = node;
			}

			public string UniqueID => Label;
		}

		class CategoryGroup
		{
			public SourceFileCategory Category;
			public List<SourceItem> Items = new List<SourceItem>();
			public CategoryGroup(SourceFileCategory category) { this.Category = category; }
		}
	}
	public class CachedProfile
	{
		public string SourceDirectory;
		public JalsaVioDataBlock DataBlock;
		public string[] CompilerFlags;
		public CacheNodeSet SecondaryNodes;
		public CacheNodeSet PrimaryNodes;
		public CacheNodeSet ExternalNodes;
		public KernelSourcePaths Context;
		/// <summary>
		/// ReadFrom rejects any cache whose stored version differs, so this must change whenever
		/// the written layout changes.
		/// </summary>
		const int FormatVersion = 2;
		public CachedProfile(KernelSourcePaths context)
		{
			Context = context;
		}

		/// <summary>
		/// Used by FromBytes; Context is then set by ReadFrom from the stored data.
		/// </summary>
		public CachedProfile() { }
		public byte[] ToBytes()
		{
			var stream = new MemoryStream();

			WriteTo(stream);

			return stream.ToArray();
		}
		/// <summary>
		/// Context must be set before writing, since its own WriteTo is called unconditionally. A
		/// null DataBlock writes three zero-length blocks, which read back as empty arrays rather
		/// than null.
		/// </summary>
		public void WriteTo(Stream stream)
		{
			var writer = new CacheWriter(stream);

			writer.WriteBytes(Signature);
			writer.WriteInt(FormatVersion);
			writer.WriteString(SourceDirectory);
			this.Context.WriteTo(writer);
			writer.WriteStrings(CompilerFlags);
			writer.WriteBlock(this.DataBlock?.Data);
			writer.WriteBlock(DataBlock?.ArgumentTable);
			writer.WriteBlock(this.DataBlock?.StringTable);
			SecondaryNodes.Write(writer);
			PrimaryNodes.Write(writer);
			ExternalNodes.Write(writer);
		}
		public void ReadFrom(byte[] data)
		{
			var reader = new CacheReader(data);

			// The signature and version are both read before either is checked, so input shorter
			// than eight bytes past the signature fails in the reader.
			var signature = reader.ReadBytes(Signature.Length);
			var version = reader.ReadInt();
			if (!Signature.SequenceEqual(signature))
				throw new Exception("Mismatching cache object signature");
			if (version != FormatVersion)
				throw new Exception("Mismatching cache object format version");

			SourceDirectory = reader.ReadString();
			this.Context = KernelSourcePaths.Read(reader, SourceDirectory);
			CompilerFlags = reader.ReadStrings();
			DataBlock = new JalsaVioDataBlock()
			{
				Data = reader.ReadBlock(),
				ArgumentTable = reader.ReadBlock(),
				StringTable = reader.ReadBlock()
			};
			// The node sets are struct fields, and Read fills them in place through the field;
			// reading into a copy would leave the profile empty.
			SecondaryNodes.Read(reader);
			PrimaryNodes.Read(reader);
			ExternalNodes.Read(reader);
		}

		/// <summary>
		/// Fixed prefix that identifies a cache file; it is compared byte for byte on read.
		/// </summary>
		static readonly byte[] Signature = Encoding.UTF8.GetBytes("XXKERNELRELEASECACHE");

		/// <summary>
		/// Each tag is written as a four-byte int ahead of a node; changing a value makes existing
		/// caches unreadable.
		/// </summary>
		internal enum CacheNodeKind
		{
			File = 77,
			Leaf = 83,
			Group = 70
		}

		internal class CacheReader
		{
			public CacheReader(byte[] data)
			{
				this.data = data;
			}

			byte[] data;
			int position;

			internal byte[] ReadBytes(int count)
			{
				var result = new byte[count];
				Array.Copy(data, this.Advance(count), result, 0, count);
				return result;
			}

			/// <summary>
			/// Returns the offset before advancing and throws once the position passes the end. For
			/// example, with 10 bytes at position 8, Advance(4) moves to 12 and throws.
			/// </summary>
			int Advance(int count)
			{
				var offset = position;
				position += count;
				if (position > data.Length)
					throw new Exception("Reached the end of data block");
				return offset;
			}

			/// <summary>
			/// Reads a four-byte length and then that many UTF-8 bytes.
			/// </summary>
			internal string ReadString()
			{
				var length = ReadInt();
				return Encoding.UTF8.GetString(data, this.Advance(length), length);
			}

			internal int ReadInt()
			{
				return BitConverter.ToInt32(data, this.Advance(4));
			}

			/// <summary>
			/// Reads a count followed by that many length-prefixed strings; a stored count of zero
			/// gives an empty array.
			/// </summary>
			internal string[] ReadStrings()
			{
				string[] result = new string[this.ReadInt()];

				for (int i = 0; i < result.Length; i++)
					result[i] = this.ReadString();

				return result;
			}

			internal byte[] ReadBlock()
			{
				var length = this.ReadInt();
				return this.ReadBytes(length);
			}
		}
		internal class CacheWriter
		{
			Stream stream;

			public CacheWriter(Stream stream)
			{
				this.stream = stream;
			}

			public void WriteBytes(byte[] data)
			{
				this.stream.Write(data, 0, data.Length);
			}
			public void WriteInt(int value)
			{
				this.stream.Write(BitConverter.GetBytes(value), 0, 4);
			}
			/// <summary>
			/// Null is written as an empty string, so it reads back as "". For example, "ab" is
			/// written as the int 2 followed by two bytes, six bytes in all.
			/// </summary>
			public void WriteString(string value)
			{
				var data = Encoding.UTF8.GetBytes(value ?? "");
				this.WriteInt(data.Length);
				this.WriteBytes(data);
			}

			/// <summary>
			/// Null and empty arrays are written the same way, as a count of zero.
			/// </summary>
			public void WriteStrings(string[] values)
			{
				if (values == null)
				{
					this.WriteInt(0);
					return;
				}

				this.WriteInt(values.Length);
				foreach (var value in values)
					this.WriteString(value);
			}

			public void WriteBlock(byte[] data)
			{
				if (data == null)
				{
					this.WriteInt(0);
					return;
				}
				this.WriteInt(data.Length);
				this.WriteBytes(data);
			}

			/// <summary>
			/// Writes the kind tag that CacheNode.ReadNode reads first to choose the node type.
			/// </summary>
			internal void WriteKind(CacheNodeKind kind)
			{
				this.WriteInt((int) kind);
			}
		}

		public abstract class CacheNode
		{
			public string Name;

			internal abstract void Write(CacheWriter writer);

			protected abstract void ReadPayload(CacheReader reader);

			/// <summary>
			/// Reads the kind tag, creates the matching node, and lets it read the rest. Each Write
			/// emits its own tag, but ReadPayload starts after it, so the two stay symmetric.
			/// </summary>
			internal static CacheNode ReadNode(CacheReader reader)
			{
				CacheNodeKind kind = (CacheNodeKind) reader.ReadInt();
				CacheNode node;
				switch (kind)
				{
					case CacheNodeKind.Group:
						node = new CacheGroupNode();
						break;
					case CacheNodeKind.Leaf:
						node = new CacheLeafNode();
						break;
					case CacheNodeKind.File:
						node = new CacheFileNode();
						break;
					default:
						throw new Exception("Invalid object type: " + kind);
				}

				node.ReadPayload(reader);

				return node;
			}
		}

		public class CacheLeafNode : CacheNode
		{
			internal override void Write(CacheWriter writer)
			{
				writer.WriteKind(CacheNodeKind.Leaf);
				writer.WriteString(Name);
			}

			protected override void ReadPayload(CacheReader reader)
			{
				Name = reader.ReadString();
			}
		}

		public class CacheGroupNode : CacheNode
		{
			public bool IsExpanded;
			public CacheNode[] Items;

			/// <summary>
			/// Writes the tag, name, expanded flag as 0 or 1, and child count, then each child
			/// recursively; null Items is written as zero children.
			/// </summary>
			internal override void Write(CacheWriter writer)
			{
				writer.WriteKind(CacheNodeKind.Group);
				writer.WriteString(Name);
				writer.WriteInt(IsExpanded ? 1 : 0);
				writer.WriteInt(this.Items?.Length ?? 0);
				foreach (var node in this.Items.EnsureNotNull())
					node.Write(writer);
			}

			/// <summary>
			/// Any nonzero flag value reads back as expanded, and Items is always a new array, even
			/// when the count is zero.
			/// </summary>
			protected override void ReadPayload(CacheReader reader)
			{
				Name = reader.ReadString();
				this.IsExpanded = reader.ReadInt() != 0;
				int count = reader.ReadInt();
				this.Items = new CacheNode[count];
				for (int i = 0; i < count; i++)
					this.Items[i] = CacheNode.ReadNode(reader);
			}
		}

		public class CacheFileNode : CacheNode
		{
			/// <summary>
			/// A struct, so Read and Write act on this field directly, and a new node starts with
			/// null arrays until Read fills them.
			/// </summary>
			public CacheNodeSet Children;

			protected override void ReadPayload(CacheReader reader)
			{
				Name = reader.ReadString();
				this.Children.Read(reader);
			}

			internal override void Write(CacheWriter writer)
			{
				writer.WriteKind(CacheNodeKind.File);
				writer.WriteString(this.Name);
				this.Children.Write(writer);
			}
		}

		public struct CacheNodeSet
		{
			public CacheNode[] Primary;
			public CacheNode[] Secondary;

			/// <summary>
			/// Primary is written before Secondary, each as a count followed by its nodes; null
			/// arrays are written as zero.
			/// </summary>
			internal void Write(CacheWriter writer)
			{
				writer.WriteInt(this.Primary?.Length ?? 0);
				foreach (var node in this.Primary.EnsureNotNull())
					node.Write(writer);

				writer.WriteInt(this.Secondary?.Length ?? 0);
				foreach (var node in this.Secondary.EnsureNotNull())
					node.Write(writer);
			}

			/// <summary>
			/// Mirrors Write. Null arrays written earlier come back as empty arrays.
			/// </summary>
			internal void Read(CacheReader reader)
			{
				int count = reader.ReadInt();

				this.Primary = new CacheNode[count];
				for (int i = 0; i < count; i++)
					this.Primary[i] = CacheNode.ReadNode(reader);

				count = reader.ReadInt();
				this.Secondary = new CacheNode[count];
				for (int i = 0; i < count; i++)
					this.Secondary[i] = CacheNode.ReadNode(reader);
			}
		}
	}
}
