/*
 * Adds an extension that saves a writer's text into a fixed subfolder of the user's local
 * application data folder.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Microsoft.Win32;
using MeldeTia.Tools;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Toolchains;


public static class LocalAppDataExtensions
{
  public static void SaveToLocalAppData(this IndentedXmlWriter writer, string fileName)
  {
    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualGDB\\" + fileName);
    string str = writer.ToString();
    // An existing file with identical content is left untouched, so its timestamp does not change.
    if (!(!File.Exists(path) || File.ReadAllText(path) != str))
      return;
    File.WriteAllText(path, str);
  }
}
