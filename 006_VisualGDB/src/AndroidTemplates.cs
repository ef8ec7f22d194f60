/*
 * Supplies folder paths of the Android project templates, all under ProjectTemplates\Android next
 * to the running assembly, and passes template variables through to the template base class.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal class AndroidTemplates : ProjectTemplateBase
{
    public static string TemplateRoot2
    {
        get
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ProjectTemplates\\Android");
        }
    }

    public static string DefaultTemplate
    {
        get
        {
            return AndroidTemplates.TemplateRoot2 + "\\default";
        }
    }

    public static string LibraryTemplate
    {
        get
        {
            return AndroidTemplates.TemplateRoot2 + "\\library";
        }
    }

    public static string ExecutableTemplate
    {
        get
        {
            return AndroidTemplates.TemplateRoot2 + "\\executable";
        }
    }

    public static string TestAppTemplate
    {
        get
        {
            return AndroidTemplates.TemplateRoot2 + "\\TestApp";
        }
    }

    public static string TestExeTemplate
    {
        get
        {
            return AndroidTemplates.TemplateRoot2 + "\\TestExe";
        }
    }

    /// <summary>
    /// Unlike the other getters, Templates points at the gradle subfolder. All paths are joined
    /// with backslashes.
    /// </summary>
    public static string Templates
    {
        get
        {
            return AndroidTemplates.TemplateRoot2 + "\\gradle";
        }
    }

    public AndroidTemplates(Dictionary<string, string> variables) : base(variables)
    {
    }
}
