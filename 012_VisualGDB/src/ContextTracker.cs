/*
 * Keeps one value per type for an editor buffer and notifies subscribers when a value is set.
 * SetValue stores the value under its type argument and calls the handlers registered for that
 * type. Subscribe registers a handler and by default calls it at once with the current value,
 * which may be null. FromTextLines and FromTextBuffer find, or attach, the tracker stored in a
 * buffer's property bag: the first through reflection on the IVsTextLines user-data owner, the
 * second through ITextBuffer.Properties.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.Reflection;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using MeldeTia.Tools;

public class ContextTracker
{
  /// <summary>
  /// The key is the type argument, not the runtime type, so SetValue&lt;Base&gt;(derived) is seen
  /// only by Base subscribers. Handlers run in subscription order through DynamicInvoke. A handler
  /// that throws has its exception wrapped in TargetInvocationException, and the remaining handlers
  /// are not called.
  /// </summary>
  public void SetValue<_Ty>(_Ty value)where _Ty:class
  {
    this.values[typeof(_Ty)] = value;
    List<Delegate> handlers = this.callbacks.GetOrDefault(typeof(_Ty));
    foreach (Delegate handler in handlers.EnsureNotNull())
      handler.DynamicInvoke(value);
  }

  public _Ty GetValue2<_Ty>()where _Ty:class
  {
    return values.GetOrDefault(typeof(_Ty)) as _Ty;
  }

  public delegate void ContextCallback<_Service>(_Service service);
  /// <summary>
  /// There is no way to unsubscribe, and subscribing the same callback twice makes it run twice on
  /// each SetValue.
  /// </summary>
  public void Subscribe<_Ty>(ContextCallback<_Ty> callback,bool invokeNow = true)where _Ty:class
  {
    List<Delegate> handlers;
    handlers = this.callbacks.GetOrInsertNew(typeof(_Ty));
    handlers.Add(callback);
    if (invokeNow)
      callback.Invoke(this.GetValue2<_Ty>());
  }

  /// <summary>
  /// Returns null when textLines is not IVsUserData, when no owner is stored under the key, or when
  /// reflection fails. Otherwise it returns the tracker found in, or added to, the owner's
  /// Properties.
  /// </summary>
  public static ContextTracker FromTextLines(IVsTextLines textLines)
  {
    IVsUserData userData = textLines as IVsUserData;
    ContextTracker tracker = null;
    if (userData != null)
    {
      Guid key = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
      object owner;
      userData.GetData(ref key, out owner);
      if (owner != null)
      {
        try
        {
          object properties = owner.GetType().GetProperty("Properties").GetValue(owner, new object[0]);
          foreach (MethodInfo method in properties.GetType().GetMethods())
          {
            if (method.IsGenericMethod)
              continue;
            if (method.Name != "GetProperty")
              continue;
            try
            {
              // If GetProperty throws, for example because no tracker was stored, tracker stays
              // null and the loop below adds a new one.
              tracker = method.Invoke(properties, new object[] { typeof(ContextTracker) }) as ContextTracker;
              break;
            }
            catch
            {
              break;
            }
          }
          foreach (MethodInfo method in properties.GetType().GetMethods())
          {
            if (method.IsGenericMethod)
              continue;
            if (method.Name != "AddProperty")
              continue;
            // A tracker found above is kept, and nothing is added.
            if (tracker != null)
              break;

            method.Invoke(properties, new object[] { typeof(ContextTracker), tracker = new ContextTracker() });
            break;
          }
        }
        catch
        {
        }
      }
    }
    return tracker;
  }

  public static ContextTracker FromTextBuffer(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
  {
    ContextTracker tracker;
    // A stored value that is not a ContextTracker is removed and replaced by a new tracker.
    if(textBuffer.Properties.ContainsProperty(typeof(ContextTracker)))
    {
      tracker = textBuffer.Properties.GetProperty(typeof(ContextTracker)) as ContextTracker;
      if (tracker != null)
        return tracker;
      textBuffer.Properties.RemoveProperty(typeof(ContextTracker));
    }
    tracker = new ContextTracker();
    textBuffer.Properties.AddProperty(typeof(ContextTracker), tracker);
    return tracker;
  }

  Dictionary<Type, List<Delegate>> callbacks = new Dictionary<Type, List<Delegate>>();
  Dictionary<Type, object> values = new Dictionary<Type, object>();
}
