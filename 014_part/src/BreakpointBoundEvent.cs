using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

/// <summary>
/// Represents the event that is generated when a breakpoint is bound.
/// </summary>
internal class BreakpointBoundEvent : K_Event, IDebugBreakpointBoundEvent2
{
    /// <summary>
    /// An array of one or more bound breakpoints for this event.
    /// </summary>
    K_ProgramBoundBreakpoint[] BreakPoints { get; }
    /// <summary>
    /// A pending breakpoint that was successfully bound to the program.
    /// </summary>
    K_PendingBreakpoint PendingBreakpoint { get; }

    /// <summary>
    /// Initializes a new instance of the BreakpointBoundEvent class.
    /// </summary>
    /// <param name="pendingBreakpoint">
    /// The pending breakpoint that was bound.
    /// </param>
    /// <param name="breakPoints">
    /// An array of one or more bound breakpoints.
    /// </param>
    public BreakpointBoundEvent( K_PendingBreakpoint pendingBreakpoint, K_ProgramBoundBreakpoint[] breakPoints )
        : base( null )
    {
        // Both values are stored as given; null is not checked here and would surface only when
        // the debugger asks for them.
        this.PendingBreakpoint = pendingBreakpoint;
        this.BreakPoints       = breakPoints;
    } /* BreakpointBoundEvent.BreakpointBoundEvent() */

    /// <summary>
    /// The interface under which this event is reported.
    /// </summary>
    public override Type InterfaceType
    {
        // The debugger uses this type to decide which event interface to query on this object.
        get { return typeof( IDebugBreakpointBoundEvent2 ); }
    } /* Type BreakpointBoundEvent.InterfaceType */

    /// <summary>
    /// Get a collection of bound breakpoints that are associated with the bound
    /// breakpoint event.
    /// </summary>
    /// <param name="boundBreakpointsEnum">
    /// When this method returns, contains an IEnumDebugBoundBreakpoints2
    /// value that represents a collection of bound breakpoints for this event.
    /// </param>
    /// <returns>
    /// Return Constants.S_OK if successful.
    /// </returns>
    public int EnumBoundBreakpoints( out IEnumDebugBoundBreakpoints2 boundBreakpointsEnum )
    {
        // The property array converts to the interface array by array covariance, so no copy is
        // made here.
        IDebugBoundBreakpoint2[] boundBreakpoints = this.BreakPoints;
        // The enumerator is built fresh on every call, so each caller gets its own cursor over the
        // same breakpoints.
        boundBreakpointsEnum = K_PendingBreakpoint.CreateBoundBreakpointEnum( boundBreakpoints );
        return VSConstants.S_OK;
    } /* int BreakpointBoundEvent.EnumBoundBreakpoints() */

    /// <summary>
    /// Get the pending breakpoint that is associated with the bound breakpoint event.
    /// </summary>
    /// <param name="pendingBreakpoint">
    /// When this method returns, contains an IDebugPendingBreakpoint2 value that represents
    /// the pending breakpoint that was successfully bound to the program.
    /// </param>
    /// <returns>
    /// Return Constants.S_OK if successful.
    /// </returns>
    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 pendingBreakpoint)
    {
        // Hands back the same pending breakpoint passed to the constructor, with no copy.
        pendingBreakpoint = this.PendingBreakpoint;
        return VSConstants.S_OK;
    } /* int BreakpointBoundEvent.GetPendingBreakpoint() */
} /* class BreakpointBoundEvent */
