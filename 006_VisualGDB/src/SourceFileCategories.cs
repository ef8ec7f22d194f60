using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;
using MeldeTia.Tools;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;


/// <summary>
/// This class encapsulates the Image List tools.
/// </summary>
abstract class FileCategoryIcons
{
	public readonly SourceFileCategoryConfig Sources;
	protected abstract void Initialize();

	public readonly ImageList IconList=new ImageList();

	FileTypeRegistry cache;

	/// <summary>
	/// The source file categories looked up by file name, as the code model loaders take them.
	/// </summary>
	public FileTypeRegistry Cache=>cache??(cache=new FileTypeRegistry(Sources.Categories));

	/// <summary>
	/// Builds the Image List.
	/// </summary>
	/// <param name="resourcesClass"></param>
	/// <param name="defaultImage"></param>
	public FileCategoryIcons(Type resourcesClass,int defaultImage)
	{
		// Runs before Sources is loaded, so overrides must not read Sources.
		Initialize();
		Sources=SourceFileCategoryConfig.Load();
		// Every public static field of the resource class must convert to an int icon index.
		var indexes=resourcesClass.GetFields(System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public).ToDictionary(o=>o.Name,o=>Convert.ToInt32(o.GetValue(null)));
		foreach (var category in Sources.Categories.EnsureNotNull())
		{
			category.AssignedIconIndex=defaultImage;
			// Icons that are not named resources are loaded as files relative to the config's
			// folder; if the load fails, the category keeps whatever index the failed lookup left
			// behind.
			if (category.Icon!=null && !indexes.TryGetValue(category.Icon,out category.AssignedIconIndex))
			{
				try
				{
					string actualIcon=Path.Combine(Path.GetDirectoryName(Sources.LoadedFrom),category.Icon);
					if (File.Exists(actualIcon))
					{
						var image = System.Drawing.Image.FromFile(actualIcon);
						category.AssignedIconIndex=IconList.Images.Count;
						IconList.Images.Add(image);
					}
				}
				catch { }
			}
		}
	}
}

public class TextHolder
{
	public string Text;
}
