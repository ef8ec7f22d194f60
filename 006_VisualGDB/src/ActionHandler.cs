/*
 * Delegate that receives an action to apply to a project configuration.
 */
using System;

internal delegate void ActionHandler(Action<IProjectConfiguration> action);
