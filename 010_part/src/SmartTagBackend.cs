/*
 * Turns smart tags into text stream markers on a Visual Studio text buffer and shows a "Quick
 * Actions" tip window for them. Dynamic tags live in a dictionary keyed by tag and guarded by
 * locking that dictionary. Static tags live in a list guarded by _sync, and the whole list is
 * rebuilt on the captured synchronization context. ShowTipWindow maps a buffer marker back to its
 * SmartTagMarker through FindTag, builds SmartTagData from the marker's current span and hands it
 * to a tip window. Actions run either as marker commands by index or as context menu commands
 * numbered from 1536.
 */
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using GalleRio;
using System;
using System.Windows.Forms;

class SmartTagBackend : IUniversalSmartTagBackend
	{
		/// <summary>
		/// Set by AttachProvider and cleared by DetachProvider; SetStaticTags reads it to report
		/// exceptions.
		/// </summary>
		IUniversalSmartTagManager tagMgr;
		readonly IVsTextLines textLines;
		/// <summary>
		/// SetStaticTags posts its work to this context and does nothing when it is null.
		/// </summary>
		readonly SynchronizationContext context;
		const uint RedrawTipFlag = 16;
		public SmartTagBackend(IVsTextLines textLines)
		{
			this.textLines = textLines;
			if (SynchronizationContext.Current == null) //can be when there is no UI thread in the project
			{
				// Creating a Windows Forms control installs a Windows Forms synchronization
				// context on the current thread, so Current can be read afterwards.
				using (Control control = new Control())
				{
					control.CreateControl();
					context = SynchronizationContext.Current;
				}
			}
			context = SynchronizationContext.Current;
		}
		public void AttachProvider(IUniversalSmartTagManager mgr)
		{
			this.tagMgr = mgr;
			mgr.OnBackendAttached(this);
		}
		public void DetachProvider()
		{
			// A second call finds tagMgr null, so the manager is notified only once.
			if (tagMgr != null)
				tagMgr.OnBackendDetached();
			tagMgr = null;
		}

		/// <summary>
		/// Acts as the buffer's marker client for one tag. It keeps its own list of the tag's
		/// actions, filled when it is constructed, and the stream marker it is attached to.
		/// </summary>
		class SmartTagMarker : IVsTextMarkerClient, IDisposable
		{
			IVsTextStreamMarker marker;
			List<IUniversalSmartTagAction> actions = new List<IUniversalSmartTagAction>();
			const string TipText = "Quick Actions";
			readonly IUniversalSmartTag tag;
			SmartTagBackend owner;

			public SmartTagMarker(IUniversalSmartTag tag, SmartTagBackend owner)
			{
				this.tag = tag;
				this.owner = owner;
				actions.AddRange(tag.Actions);
			}
			public int ExecMarkerCommand(IVsTextMarker marker, int iItem)
			{
				if (iItem < 0 || iItem >= actions.Count)
					return VSConstants.E_FAIL;
				actions[iItem].Invoke();
				return VSConstants.S_OK;
			}
			public int GetMarkerCommandInfo(IVsTextMarker marker, int iItem, string[] itextOut, uint[] promptOut)
			{
				// Only items 0 to 9 are reported, and only those that have an action; with 3
				// actions, item 2 returns S_OK and item 5 returns E_NOTIMPL.
				if (iItem >= 0 && iItem <= 9)
				{
					switch (iItem)
					{
						default:
							if (iItem < actions.Count)
							{
								if (itextOut != null)
									itextOut[0] = actions[iItem].Text;
								if (promptOut != null)
									promptOut[0] = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
								return VSConstants.S_OK;
							}
							break;
					}
				}
				return VSConstants.E_NOTIMPL;
			}
			public int GetTipText(IVsTextMarker marker, string[] tip = null)
			{
				if (tip != null)
					tip[0] = TipText;
				return VSConstants.S_OK;
			}
			public void MarkerInvalidated()
			{
			}
			public int OnAfterMarkerChange(IVsTextMarker marker)
			{
				return VSConstants.S_OK;
			}
			public void OnAfterSpanReload()
			{
			}
			public void OnBeforeBufferClose()
			{
			}
			public void OnBufferSave(string pszFileName)
			{
			}
			/// <summary>
			/// Called by CreateMarker once the buffer has returned the marker, because the client
			/// must exist before the marker can be created.
			/// </summary>
			internal void SetStreamMarker(IVsTextStreamMarker tag)
			{
				this.marker = tag;
			}
			public void Dispose()
			{
				// Clearing the field means a second Dispose does nothing, and later span updates
				// or tip requests find no marker.
				if (marker != null)
				{
					marker.Invalidate();
					marker.UnadviseClient();
					marker = null;
				}
			}
			internal void UpdateSpan(FlatSpan span)
			{
				// The field is read once into a local, so a concurrent Dispose that nulls it
				// cannot slip in between the check and the call.
				var m = marker;
				if (m != null)
					m.ResetSpan(span.Start, span.Length);
			}
			public bool Matches(IVsTextStreamMarker tag)
			{
				return marker == tag;
			}
			internal IVsSmartTagData CreateTipData(ServiceProvider of)
			{
				var m = marker;
				if (m == null)
					return null;
				int start, length;
				// When the current span cannot be read, no tip data is produced and ShowTipWindow
				// shows nothing.
				if (ErrorHandler.Failed(m.GetCurrentSpan(out start, out length)))
					return null;
				// The action list is handed over as the same list object, so the tip's commands
				// index the same actions as the marker commands.
				return new SmartTagData(start, length, of, actions, owner);
			}

			/// <summary>
			/// Holds the span as it was when the tip was requested, and serves as both the tip's
			/// data and the command target for its context menu.
			/// </summary>
			class SmartTagData : IVsSmartTagData, IOleCommandTarget
			{
				private readonly int baseOffset;
				private readonly int length;
				private readonly ServiceProvider of;
				private SmartTagBackend owner;
				private readonly List<IUniversalSmartTagAction> actions;

				public SmartTagData(int baseOffset, int length, ServiceProvider of, List<IUniversalSmartTagAction> actions, SmartTagBackend owner)
				{
					this.baseOffset = baseOffset;
					this.length = length;
					this.of = of;
					this.owner = owner;
					this.actions = actions;
				}

				#region IVsSmartTagData Members

				public int GetContextMenuInfo(out Guid pguidCmdGroup, out int pdwMenuId, out IOleCommandTarget ppCmdTarget)
				{
					pguidCmdGroup = of.l;
					pdwMenuId = 0x1114;
					ppCmdTarget = this;
					return VSConstants.S_OK;
				}

				public int GetContextStream(out int piPos, out int piLength)
				{
					piPos = baseOffset;
					piLength = length;
					return VSConstants.S_OK;
				}

				public int GetImageIndex(out int piIndex)
				{
					piIndex = 2;
					return VSConstants.S_OK;
				}

				public int GetTimerInterval(out int piTimerInterval)
				{
					piTimerInterval = 500;
					return VSConstants.S_OK;
				}

				public int GetTipText(out string pbstrText)
				{
					pbstrText = TipText;
					return VSConstants.S_OK;
				}

				public int IsLeftJustified(out int pfIsLeftJustified)
				{
					pfIsLeftJustified = 1;
					return VSConstants.S_OK;
				}

				public int OnDismiss()
				{
					return VSConstants.S_OK;
				}

				public int OnInvocation()
				{
					return VSConstants.S_OK;
				}

				public int UpdateView()
				{
					return VSConstants.S_OK;
				}
			
			#endregion

				#region IOleCommandTarget Members

				public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdExecOpt, IntPtr pvaIn, IntPtr pvaOut)
				{
					// Command ids map to action indexes by subtracting 1536; id 1538 runs
					// actions[2]. Ids below 1536, ids past the last action, or another command
					// group return E_INVALIDARG.
					if (pguidCmdGroup == of.l && nCmdID >= 1536)
					{
						int idx = (int)nCmdID - 1536;
						if (idx < this.actions.Count)
						{
							actions[idx].Invoke();
							return VSConstants.S_OK;
						}
					}
					return VSConstants.E_INVALIDARG;
				}

				public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
				{
					if (null == prgCmds)
						return VSConstants.E_POINTER;
					if (pguidCmdGroup == of.l)
					{
						for (int i = 0; i < prgCmds.Length; i++)
						{
							if (prgCmds[i].cmdID >= 1536)
							{
								int idx = (int)prgCmds[i].cmdID - 1536;
								if (idx < actions.Count)
								{
									prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);

									// Text is filled in only when a single command is queried and
									// a text buffer is supplied.
									if (prgCmds.Length == 1 && pCmdText != IntPtr.Zero)
									{
										string text = actions[idx].Text;
										// The buffer capacity is read at offset 8, and characters
										// are written from offset 12, following the OLECMDTEXT
										// layout. With text "Fix" and a capacity of 10, maxLen is
										// 4: three characters are copied, the count is set to 4,
										// and a null is written at offset 18.
										int maxLen = Math.Min(text.Length + 1, Marshal.ReadInt32(pCmdText, 8));

										Marshal.Copy(text.ToCharArray(), 0, new IntPtr(pCmdText.ToInt64() + 12), maxLen - 1);
										Marshal.WriteInt32(pCmdText, 4, maxLen);
										if (maxLen > 0)
											Marshal.WriteInt16(pCmdText, 12 + (maxLen - 1) * 2, (short)0);
										Marshal.WriteInt32(pCmdText, 0, (int)OLECMDTEXTF.OLECMDTEXTF_NAME);
									}
								}
							}
						}
					}
					return VSConstants.S_OK;
				}

				#endregion
			}

			/// <summary>
			/// Unlike Dispose, this keeps the marker stored and advised; it is used when a static
			/// tag reports its removal.
			/// </summary>
			internal void Invalidate()
			{
				var marker = this.marker;
				if (marker != null)
					marker.Invalidate();
			}
		}

		/// <summary>
		/// Returns null when the buffer is not an IVsTextStream or marker creation fails. The
		/// marker type follows IsEphemeral: ephemeral tags get the ephemeral smart tag marker,
		/// others the factoid one.
		/// </summary>
		private SmartTagMarker CreateMarker(FlatSpan span, IUniversalSmartTag tag)
		{
			IVsTextStream s = textLines as IVsTextStream;
			if (s == null)
				return null;
			MARKERTYPE2 type = tag.IsEphemeral ? MARKERTYPE2.MARKER_SMARTTAG_EPHEMERAL : MARKERTYPE2.MARKER_SMARTTAG_FACTOID;

			var result = new SmartTagMarker(tag, this);
			IVsTextStreamMarker[] marker = new IVsTextStreamMarker[1];
			if (ErrorHandler.Failed(s.CreateStreamMarker((int)type, span.Start, span.Length, result, marker)) || marker[0] == null)
				return null;
			result.SetStreamMarker(marker[0]);
			return result;
		}

		readonly object _sync = new object();
		Dictionary<IUniversalSmartTag, SmartTagMarker> dynamicSmartTags = new Dictionary<IUniversalSmartTag, SmartTagMarker>();
		List<SmartTagMarker> staticSmartTags = new List<SmartTagMarker>();
		/// <summary>
		/// The entry is removed under the lock, and the marker is disposed after the lock is
		/// released.
		/// </summary>
		public void RemoveDynamicTag(IUniversalSmartTag a)
		{
			SmartTagMarker existing;
			lock (dynamicSmartTags)
			{
				if (!dynamicSmartTags.TryGetValue(a, out existing))
					return;
				dynamicSmartTags.Remove(a);
			}
			existing.Dispose();
		}
		/// <summary>
		/// The marker is built before taking the lock. If the tag is already present, the new
		/// marker is disposed and the existing one, with its original span, stays.
		/// </summary>
		public void AddDynamicTag(IUniversalSmartTag a, FlatSpan b)
		{
			var t = CreateMarker(b, a);
			if (t == null)
				return;
			bool existed = false;
			lock (dynamicSmartTags)
			{
				if (dynamicSmartTags.ContainsKey(a))
					existed = true;
				else dynamicSmartTags[a] = t;
			}
			if(existed)
				t.Dispose();
		}
		public void UpdateDynamicTag(IUniversalSmartTag a, FlatSpan updatedSpan, bool forceRedraw)
		{
			SmartTagMarker existing;
			lock (dynamicSmartTags)
			{
				if (!dynamicSmartTags.TryGetValue(a, out existing))
					return;
			}
			// Moves the existing marker to the new span; unknown tags are ignored.
			existing.UpdateSpan(updatedSpan);
		}

		/// <summary>
		/// Each step stops silently on a missing view, an unknown marker, unreadable span, absent
		/// local registry or failed creation, so no tip is shown.
		/// </summary>
		internal void ShowTipWindow(ServiceProvider te, IVsTextStreamMarker marker, IVsTextViewEx tv, bool forceRedraw)
		{
			if (tv == null)
				return;
			var smartTag = FindTag(marker);
			if (smartTag == null)
				return;
			IVsSmartTagData data = smartTag.CreateTipData(te);
			if (data == null)
				return;

			ILocalRegistry reg = (ILocalRegistry)te.GetService(typeof(SLocalRegistry));
			if (reg == null)
				return;
			IVsSmartTagTipWindow tip;

			Guid iuk = VSConstants.IID_IUnknown;
			IntPtr up;
			if (ErrorHandler.Failed(reg.CreateInstance(typeof(VsSmartTagTipWindowClass).GUID, null, ref iuk, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out up)))
				return;
			try
			{
				tip = (IVsSmartTagTipWindow)Marshal.GetObjectForIUnknown(up);
			}
			finally
			{
				// The runtime wrapper keeps its own reference, so the raw pointer from
				// CreateInstance is released in finally, even when the cast throws.
				Marshal.Release(up);
			}
			tip.SetSmartTagData(data);
			uint flags = 0;
			if (forceRedraw)
				flags |= RedrawTipFlag;
			tv.UpdateSmartTagWindow(tip, flags);
		}


		private SmartTagMarker FindTag(IVsTextStreamMarker marker)
		{
			if (marker == null)
				return null;
			// Static tags are searched before dynamic ones, each collection under its own lock.
			lock (_sync)
				foreach (var t in staticSmartTags)
					if (t.Matches(marker))
						return t;
			lock (dynamicSmartTags)
				foreach (var t in dynamicSmartTags.Values)
					if (t.Matches(marker))
						return t;
			return null;
		}

		public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
		{
			if (tags == null)
				return;
			// Without a captured context the tags are dropped, since the work is only ever posted.
			if (context == null)
				return;
			context.Post(delegate
			  {
				  try
				  {
					  List<SmartTagMarker> l;
					  // The list is swapped under the lock and the old markers are disposed
					  // outside it, so FindTag never sees half-disposed entries in the new list.
					  lock (_sync)
						  l = System.Threading.Interlocked.Exchange(ref this.staticSmartTags, new List<SmartTagMarker>());
					  foreach (var t in l) t.Dispose();
					  // The tags sequence is enumerated only when the posted delegate runs, not
					  // when SetStaticTags is called.
					  foreach (var tag in tags)
					  {
						  FlatSpan span = new FlatSpan() { Start = tag.InitialOffset, Length = tag.InitialLength };
						  var newTag = CreateMarker(span, tag);
						  if (newTag != null)
						  {
							  tag.TagRemoved += delegate { newTag.Invalidate(); };
							  lock (_sync)
								  staticSmartTags.Add(newTag);
						  }
					  }
				  }
				  catch (Exception ex)
				  {
					  // Exceptions go to the attached manager; with no manager they are swallowed.
					  var mgr = this.tagMgr;
					  if (mgr != null)
						  mgr.OnBackendException(ex);
				  }
			  }, null);
		}
	}
