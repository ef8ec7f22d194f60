/*
 * Creates real-time data providers for RTOS queues and mutexes, keeps them in a map keyed by
 * object address, and routes each incoming report record to the provider whose key equals the
 * record's Sequence value. For objects with table-based selection, creating, pausing, resuming or
 * disposing a provider rewrites a table of watched addresses in target memory through the debugger
 * session and then sets the target's slot count expression. Queue providers turn each record's
 * Extra value into a scalar sample. Mutex providers pair take and release records into ownership
 * intervals labeled with a thread name. The map is locked during both creation and dispatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using GDBController;
using VisualGDB.Backend.AdvancedAnalysis;
using System.Windows.Media;
using LanlaLix.Logic;

class RealtimeDataProviderRegistry
{
	ThreadNameResolver _ThreadMgr;
	/// <summary>
	/// Keyed by object address, which DispatchRecord compares with a record's Sequence field; a
	/// later provider for the same address replaces the earlier entry.
	/// </summary>
	Dictionary<uint, IRecordDataProvider> _ProviderMap = new Dictionary<uint, IRecordDataProvider>();

	interface IRecordDataProvider : IRealtimeDataProvider, INotifyPropertyChanged, IDisposable
	{
		void HandleRecord(Numbers.ReportRecord rec);
	}

	public RealtimeDataProviderRegistry(ProfilerSession session, ThreadNameResolver threadMgr)
	{
		_ThreadMgr = threadMgr;
	}
	
	public IRealtimeDataProvider CreateDataProvider(DebuggerSession session, string expression, uint addr, RTOSObject obj, RTOSObjectPresentation presentation)
	{
		// The address is registered in the target table first, so if that step throws, no provider
		// is created or added to the map.
		UpdateWatchCountExpressionIfNeeded(session, obj.SelectionMode, addr, start: true);

		IRecordDataProvider prov;
		if(presentation is RTOSObjectPresentation.QueuePresentation)
			prov = new QueueDataProvider(session, obj, presentation as RTOSObjectPresentation.QueuePresentation, addr, expression);
		else if(presentation is RTOSObjectPresentation.OwnedResourcePresentation)
			prov = new MutexOwnershipDataProvider(session, obj, _ThreadMgr, addr, expression, presentation as RTOSObjectPresentation.OwnedResourcePresentation);
		else
			throw new Exception("Unknown RTOS object presentation");

		lock(_ProviderMap)
			return _ProviderMap[addr] = prov;
	}

	/// <summary>
	/// With start set, adds addr to the first zero slot unless it is already present; otherwise
	/// removes it by moving the last occupied slot into its place, keeping occupied slots packed at
	/// the front. The whole table is written back, then the count is set to the highest occupied
	/// index plus one. Example: removing A from [A,B,C,0] copies C into slot 0 and zeroes slot 2,
	/// giving [C,B,0,0] and count 2.
	/// </summary>
	static void UpdateWatchCountExpressionIfNeeded(DebuggerSession session, RTOSObjectSelectionMode selMode, uint addr, bool start)
	{
		var mode = selMode as RTOSObjectSelectionMode.TableBasedSelection;
		if(mode == null)
			return;

		var opt = HostHelpers.AppServices.ProjectRegistry.CurrentFrameAndThread;

		ulong size;
		if(!GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("sizeof(" + mode.SlotVectorExpression + ")", opt.Thread, opt.Frame, true), out size))
			throw new Exception("Could not determine the size of " + mode.SlotVectorExpression);

		ulong vectorAddr;
		if(!GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("&(" + mode.SlotVectorExpression + ")", opt.Thread, opt.Frame, true), out vectorAddr))
			throw new Exception("Could not determine the address of " + mode.SlotVectorExpression);

		int oldMaxSlot = -1;
		uint error;
		var buf = session.ReadTrimmedMemory(vectorAddr, (int)size, out error);
		if(buf == null || buf.Length != (int)size || error != 0)
			throw new Exception("Could not read " + mode.SlotVectorExpression);
		// Each slot holds one 32-bit address, so the layout only works with 4-byte pointers.
		if(session.PrimitiveTypes.PointerSize != 4)
			throw new Exception("Unexpected pointer size: " + session.PrimitiveTypes.PointerSize.ToString());
		int slotCount = buf.Length / 4;
		if(start)
		{
			int firstFreeSlot = -1, alreadyUsedSlot = -1;
			for(int i = 0; i < slotCount; i++)
			{
				var slot = BitConverter.ToUInt32(buf, i * 4);
				if(slot != 0)
					oldMaxSlot = i;

				if(slot == addr)
					alreadyUsedSlot = i;
				else if(slot == 0 && firstFreeSlot == -1)
					firstFreeSlot = i;
			}
			
			if(alreadyUsedSlot == -1)
			{
				if(firstFreeSlot == -1)
					throw new Exception("Too many real-time watches of this type");
				
				// Example: adding B to [A,0,0,0] uses slot 1 and raises the count from 1 to 2.
				oldMaxSlot = Math.Max(oldMaxSlot, firstFreeSlot);
				BitConverter.GetBytes(addr).CopyTo(buf, firstFreeSlot * 4);
			}
		}
		else
		{
			int removedSlot = -1;
			for(int i = 0; i < slotCount; i++)
			{
				var slot = BitConverter.ToUInt32(buf, i * 4);
				if(slot != 0)
					oldMaxSlot = i;

				if(slot == addr)
					removedSlot = i;
			}

			if(oldMaxSlot != removedSlot) //	swap
				BitConverter.GetBytes(BitConverter.ToUInt32(buf, oldMaxSlot * 4)).CopyTo(buf, removedSlot * 4);

			--oldMaxSlot;
			BitConverter.GetBytes(0U).CopyTo(buf, (oldMaxSlot + 1) * 4);
		}

		if(!session.WriteMemory(vectorAddr, buf, buf.Length))
			throw new Exception("Failed to write " + mode.SlotVectorExpression);
		
		if(session.ExecuteCommand(string.Format("-gdb-set {0} = {1}", mode.SlotCountExpression, oldMaxSlot + 1))?.Succeeded != true)
			throw new Exception("Failed to update " + mode.SlotCountExpression);
	}

	public void DispatchRecord(Numbers.ReportRecord.FlaggedRecord rec)
	{
		IRecordDataProvider prov;

		lock(_ProviderMap)
		{
			// Records whose Sequence has no registered provider are dropped.
			if(!_ProviderMap.TryGetValue(rec.Sequence, out prov))
				return;
		}
		
		if(prov != null)
			prov.HandleRecord(rec);
	}

	/// <summary>
	/// Shared base that keeps the target table in step with pausing and disposal.
	/// </summary>
	class RTOSObjectDataProviderBase : IDisposable
	{
		public string OriginalExpression { get; private set; }

		bool _Paused;
		RTOSObject _Object;
		DebuggerSession _Session;
		uint _Address;
		protected RTOSObjectDataProviderBase(DebuggerSession session, uint addr, RTOSObject obj, string expression)
		{
			_Object = obj;
			_Session = session;
			_Address = addr;
			OriginalExpression = expression;
		}

		public bool Paused
		{
			get { return _Paused; }
			set 
			{
				_Paused = value;
				// Pausing removes the address from the target table, and resuming adds it back.
				UpdateWatchCountExpressionIfNeeded(_Session, _Object.SelectionMode, _Address, start: !value);
			}
		}

		public void Dispose()
		{
			// Errors are swallowed so Dispose never throws.
			try
			{
				UpdateWatchCountExpressionIfNeeded(_Session, _Object.SelectionMode, _Address, start: false);
			}
			catch
			{
			}
		}
	};

	class QueueDataProvider : RTOSObjectDataProviderBase, IRecordDataProvider
	{
		string _ValueFormat;
		RecordedScalarSource _QueueSizeSource = new RecordedScalarSource("No events were tracked here yet", Colors.Red);

		public QueueDataProvider(DebuggerSession session, RTOSObject obj, RTOSObjectPresentation.QueuePresentation presentation, uint addr, string expression): base(session, addr, obj, expression)
		{
			_ValueFormat = presentation.ValueFormat;
			SupportedSources = new RealtimeDataSourceType[] { new RealtimeDataSourceType() { Name = presentation.Label } };
		}

		public IRealTimeWatchDataSource SelectedDataSource { get { return _QueueSizeSource; } }
		public int SelectedSourceIndex { get; set; }
		public RealtimeDataSourceType[] SupportedSources { get; private set; }
		public event PropertyChangedEventHandler PropertyChanged;

		public void DiscardCollectedData()
		{
			_QueueSizeSource.DiscardCollectedData();
		}
		public void HandleRecord(Numbers.ReportRecord rec)
		{
			if(rec is Numbers.ReportRecord.FlaggedRecord)
			{
				var typed = rec as Numbers.ReportRecord.FlaggedRecord;
				// Extra is used both as the plotted value and as the {0} argument of the
				// presentation's format string.
				_QueueSizeSource.AddRecord(typed.Timestamp, typed.Extra, string.Format(_ValueFormat, typed.Extra));
			}
		}
	}
	
	/// <summary>
	/// Builds on FunctionCallTimeline and repeats the base provider's table handling in its own
	/// Paused and Dispose overrides.
	/// </summary>
	class MutexOwnershipDataProvider : FunctionCallTimeline, IRecordDataProvider
	{
		RTOSObject _Object;
		DebuggerSession _Session;
		uint _Address;
		
		ulong _LastTakeTime;
		string _LastOwner;
		ThreadNameResolver _ThreadMgr;
		bool _SwapTakeAndRelease;

		public MutexOwnershipDataProvider(DebuggerSession session, RTOSObject obj, ThreadNameResolver threadMgr, uint addr, string expression, RTOSObjectPresentation.OwnedResourcePresentation presentation) : base(expression)
		{
			_ThreadMgr = threadMgr;
			_Session = session;
			_Object = obj;
			_SwapTakeAndRelease = presentation.SwapTakeAndRelease;
			_Address = addr;
			
			emptyText = "No events were reported for this mutex yet";
			brushColor = Colors.DarkGreen;
			dataSourceName = "Mutex owner";
		}

		public override bool Paused
		{
			get
			{
				return base.Paused;
			}
			set
			{
				base.Paused = value;
				UpdateWatchCountExpressionIfNeeded(_Session, _Object.SelectionMode, _Address, start: !value);
			}
		}

		public override void Dispose()
		{
			base.Dispose();

			try
			{
				UpdateWatchCountExpressionIfNeeded(_Session, _Object.SelectionMode, _Address, start: false);
			}
			catch
			{
			}
		}

		string ResolveOwner(uint owner)
		{
			string name = null;
			// A null resolver or an unknown id falls back to a hex label, e.g. 0x1234 becomes
			// "(thread 00001234)".
			if(_ThreadMgr?.TryGetName(owner, out name) ?? false)
				return name;
			else
				return string.Format("(thread {0:x8})", owner);
		}

		public void HandleRecord(Numbers.ReportRecord rec)
		{
			if(rec is Numbers.ReportRecord.FlaggedRecord)
			{
				var typed = rec as Numbers.ReportRecord.FlaggedRecord;
				// IsEnabled marks a take unless SwapTakeAndRelease inverts the meaning. A take
				// stores the owner from Flags and the timestamp, and a second take before a
				// release overwrites them.
				if(typed.IsEnabled == !_SwapTakeAndRelease)
				{
					_LastOwner = ResolveOwner(typed.Flags);
					_LastTakeTime = typed.Timestamp;
				}
				else if(_LastTakeTime != 0)
				{
					AddRecord(new ResourceOccupancyRecord() { Start = _LastTakeTime, Length = typed.Timestamp - _LastTakeTime, Tag = _LastOwner });
					_LastOwner = null;
					_LastTakeTime = 0;
				}
			}
		}
	}
}
