/*
 * Holds the constants for a debug protocol: a banner string, a version number, the packet types
 * and the reasons a target can stop.
 */
namespace VisualGDB.Backend.CMakeDebugger
{
	internal static class HighLevelDebugProtocol
	{
		public const string Banner = "Dravidor High-Level Debug Protocol";
		public const int ProtocolVersion = 1;

		/// <summary>
		/// Invalid is the first member and has the value 0, so a default-initialized PacketType is
		/// Invalid. The cs and sc names mostly come in pairs, such as csCreateExpression with
		/// scExpressionCreated.
		/// </summary>
		public enum PacketType
		{
			Invalid,
			scError,

			scHandshake,
			csHandshake,

			scTargetStopped,
			scTargetRunning,

			csContinue,
			csStepIn,
			csStepOut,
			csStepOver,
			csBreakIn,
			csSetNextStatement,

			csTerminate,
			csDetach,

			csCreateExpression,
			scExpressionCreated,

			csQueryExpressionChildren,
			scExpressionChildrenQueried,

			csSetExpressionValue,
			scExpressionUpdated,

			/// <summary>
			/// The Before and After markers enclose every breakpoint packet, so comparing against
			/// both tells whether a packet is one of them. New breakpoint packets must go between
			/// the markers. Values are implicit, so inserting any member shifts every later number.
			/// </summary>
			BeforeFirstBreakpointRelatedCommand,
			csCreateBreakpoint,
			csCreateFunctionBreakpoint,
			csCreateDomainSpecificBreakpoint,
			scBreakpointCreated,
			csDeleteBreakpoint,
			csUpdateBreakpoint,
			csQueryBreakpoint,
			scBreakpointQueried,
			scBreakpointUpdated,
			AfterLastBreakpointRelatedCommand,

			scDebugMessage,
			scTargetExited,
		}

		public enum TargetStopReason
		{
			InitialBreakIn,
			Breakpoint,
			BreakInRequested,
			StepComplete,
			UnspecifiedEvent,
			Exception,
		}
	}
}
