/*
 * Tests ContextTracker, which holds one current value per type and calls that type's subscribers
 * whenever the value is set. It also checks how one tracker per document is found or created, kept
 * in the property collection of a text buffer or of the object a text-lines instance returns.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Xunit;

namespace Core.Tests.Editor
{
	public class ContextTrackerTests
	{
		/// <summary>
		/// These empty classes only give the tracker two distinct value types.
		/// </summary>
		class Document { }
		class Project { }

		[Fact]
		public void SubscribersGetEachValueOfTheirType()
		{
			var tracker = new ContextTracker();
			var seen = new List<object>();
			var document = new Document();
			tracker.SetValue(document);
			// Subscribe calls the handler at once with the current Document, while invokeNow:
			// false keeps the Project handler from being called now, so seen holds just the
			// document.
			tracker.Subscribe<Document>(d => seen.Add(d));
			tracker.Subscribe<Project>(p => seen.Add(p), invokeNow: false);
			Assert.Equal(new object[] { document }, seen);

			var next = new Document();
			tracker.SetValue(next);
			// A null value is passed to subscribers like any other value, and GetValue2 then
			// returns null.
			tracker.SetValue<Document>(null);
			var project = new Project();
			tracker.SetValue(project);
			Assert.Equal(new object[] { document, next, null, project }, seen);
			Assert.Null(tracker.GetValue2<Document>());
			Assert.Same(project, tracker.GetValue2<Project>());

			// A later subscriber with the default invokeNow gets the stored project at once, as
			// the fifth entry.
			tracker.Subscribe<Project>(p => seen.Add("now:" + (p == project)));
			Assert.Equal("now:True", seen[4]);
		}

		// Editor objects keep the tracker in their property bag, so each document has one tracker.
		public class DocumentData
		{
			public PropertyCollection Properties { get; } = new PropertyCollection();
		}

		[Fact]
		public void EachDocumentKeepsOneTracker()
		{
			var properties = new PropertyCollection();
			// The buffer answers only its Properties getter, and any other call throws, so
			// FromTextBuffer needs nothing else from it.
			var buffer = FakeObject<Microsoft.VisualStudio.Text.ITextBuffer>.Create((m, a) => m == "get_Properties" ? properties : throw new NotSupportedException(m));
			var tracker = ContextTracker.FromTextBuffer(null, buffer);
			Assert.Same(tracker, ContextTracker.FromTextBuffer(null, buffer));
			properties.RemoveProperty(typeof(ContextTracker));
			// When the stored property is an object of another type, FromTextBuffer still returns
			// a ContextTracker rather than that object.
			properties.AddProperty(typeof(ContextTracker), "something else");
			Assert.IsType<ContextTracker>(ContextTracker.FromTextBuffer(null, buffer));

			var data = new DocumentData();
			object owner = null;
			// GetData is answered by writing owner into the out argument. While owner is null
			// FromTextLines returns null, and once it is a DocumentData the tracker is kept in
			// that object's Properties.
			var lines = FakeObject<IVsTextLines>.Create((m, a) =>
			{
				Assert.Equal("GetData", m);
				Assert.Equal(new Guid("be120c41-d969-42a4-a4dd-912665a5bf13"), a[0]);
				a[1] = owner;
				return 0;
			});
			Assert.Null(ContextTracker.FromTextLines(lines));
			owner = data;
			tracker = ContextTracker.FromTextLines(lines);
			Assert.Same(tracker, data.Properties.GetProperty(typeof(ContextTracker)));
			Assert.Same(tracker, ContextTracker.FromTextLines(lines));
		}
	}
}
