/*
 * Checks which error-list category a build message gets once the hierarchy wraps it in its task
 * type, which is non-public and reached by reflection.
 */
using System;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.Backend.AdvancedBuildLogs;
using Xunit;

namespace Core.Tests.IdeHost
{
	// The error list entries the hierarchy makes of a build's messages for remote files
	// (ProjectHierarchy.AddErrorTask).
	public class ProjectHierarchyErrorTaskTests
	{
		/// <summary>
		/// Builds a message of the given type at a remote ssh location, constructs
		/// CategorizedBuildTask through its public instance constructor with null as the first
		/// argument, and reads the category; GetCategory must return 0 (S_OK).
		/// </summary>
		static uint CategoryOf(ParsedBuildMessageType type)
		{
			var message = new global::ParsedBuildMessage { MessageType = type, Body = "in expansion of macro 'X'", Location = new SourceLocation4("ssh://host/src/main.c", 9, 0) };
			var taskType = typeof(ProjectHierarchy).GetNestedType("CategorizedBuildTask", BindingFlags.NonPublic);
			var task = (IVsErrorItem)Activator.CreateInstance(taskType, BindingFlags.Public | BindingFlags.Instance, null, new object[] { null, message }, null);
			Assert.Equal(0, task.GetCategory(out uint category));
			return category;
		}

		[Fact]
		public void ANoteIsListedAsAMessageNotAsAnError()
		{
			Assert.Equal((uint)__VSERRORCATEGORY.EC_ERROR, CategoryOf(ParsedBuildMessageType.Error));
			Assert.Equal((uint)__VSERRORCATEGORY.EC_WARNING, CategoryOf(ParsedBuildMessageType.Warning));
			// A note maps to EC_MESSAGE, so it does not count as an error or a warning.
			Assert.Equal((uint)__VSERRORCATEGORY.EC_MESSAGE, CategoryOf(ParsedBuildMessageType.Note));
		}
	}
}
