/*
 * Defines the editor's built-in keyboard commands as one static list. Each entry pairs an
 * identifier, a display title and a shortcut with a handler that calls into TextEditor2. Most
 * entries jump to, or select up to, the next occurrence of one bracket character. The two
 * remaining entries expand or collapse a fold near the cursor. KeyBoundAction adapts such a
 * handler to CommandBase, so code that runs commands through Execute reaches these editor methods.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using KeyBinding = KeyBindings.KeyBinding;

public class EditorActions
{
  /// <summary>
  /// Every bracket entry passes GotoMatchingTokens three flags and a predicate that matches exactly
  /// one token string. The first flag is true for opening brackets, the second is always false, and
  /// the third is true only for the Select variants. Each Select shortcut is its Go shortcut plus
  /// Shift. Round brackets use the 9 and 0 keys and angular brackets use comma and period, the keys
  /// that carry those characters on a US layout. Square brackets use plain Control with the bracket
  /// keys, and curly brackets add Alt to that.
  /// </summary>
  public static List<CommandBase> Actions= new List<CommandBase>
  {
    new KeyBoundAction
    (
      "RetokenizeDocument",
      "Rebuild token pairing",
      new KeyBoundAction.ActionHandler(delegate(TextEditor2 editor) { editor.RetokenizeDocument(); })
    ) { Shortcut = new KeyBinding { Control=true, Key=Keys.R } },

    new KeyBoundAction
    (
      "GoToOpeningRoundBracket",
      "Go to next '('",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,false,delegate(string token) { return token=="("; }); }
    ) { Shortcut = new KeyBinding { Control=true, Key=Keys.D9 } },

    new KeyBoundAction
    (
      "SelectToOpeningRoundBracket",
      "Select to next '('",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,true,delegate(string token) { return token=="("; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Key=Keys.D9 } },

    new KeyBoundAction
    (
      "GoToClosingRoundBracket",
      "Go to next ')'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,false,delegate(string token) { return token==")"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Key=Keys.D0 } },

    new KeyBoundAction
    (
      "SelectToClosingRoundBracket",
      "Select to next ')'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,true,delegate(string token) { return token==")"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Key=Keys.D0 } },

    new KeyBoundAction
    (
      "GoToOpeningCurlyBracket",
      "Go to next '{'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,false,delegate(string token) { return token=="{"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Alt=true, Key=Keys.OemOpenBrackets } },

    new KeyBoundAction
    (
      "SelectToOpeningCurlyBracket",
      "Select to next '{'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,true,delegate(string token) { return token=="{"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Alt=true, Key=Keys.OemOpenBrackets } },

    new KeyBoundAction
    (
      "GoToClosingCurlyBracket",
      "Go to next '}'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,false,delegate(string token) { return token=="}"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Alt=true, Key=Keys.OemCloseBrackets } },

    new KeyBoundAction
    (
      "SelectToClosingCurlyBracket",
      "Select to next '}'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,true,delegate(string token) { return token=="}"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Alt=true, Key=Keys.OemCloseBrackets } },

    new KeyBoundAction
    (
      "GoToOpeningSquareBracket",
      "Go to next '['",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,false,delegate(string token) { return token=="["; }); }
    ) { Shortcut = new KeyBinding { Control=true, Key=Keys.OemOpenBrackets } },

    new KeyBoundAction
    (
      "SelectToOpeningSquareBracket",
      "Select to next '['",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,true,delegate(string token) { return token=="["; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Key=Keys.OemOpenBrackets } },

    new KeyBoundAction
    (
      "GoToClosingSquareBracket",
      "Go to next ']'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,false,delegate(string token) { return token=="]"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Key=Keys.OemCloseBrackets } },

    new KeyBoundAction
    (
      "SelectToClosingSquareBracket",
      "Select to next ']'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,true,delegate(string token) { return token=="]"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Key=Keys.OemCloseBrackets } },

    new KeyBoundAction
    (
      "GoToOpeningAngularBracket",
      "Go to next '<'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,false,delegate(string token) { return token=="<"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Key=Keys.Oemcomma } },

    new KeyBoundAction
    (
      "SelectToOpeningAngularBracket",
      "Select to next '<'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(true,false,true,delegate(string token) { return token=="<"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Key=Keys.Oemcomma } },

    new KeyBoundAction
    (
      "GoToClosingAngularBracket",
      "Go to next '>'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,false,delegate(string token) { return token==">"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Key=Keys.OemPeriod } },

    new KeyBoundAction
    (
      "SelectToClosingAngularBracket",
      "Select to next '>'",
      delegate(TextEditor2 editor) { editor.GotoMatchingTokens(false,false,true,delegate(string token) { return token==">"; }); }
    ) { Shortcut = new KeyBinding { Control=true, Shift=true, Key=Keys.OemPeriod } },

    new KeyBoundAction
    (
      "ExpandHiddenBlockNearCursor",
      "Expand a fold",
      delegate(TextEditor2 editor) { editor.ExpandNextHiddenblock(); }
    ) { Shortcut = new KeyBinding { Control=true, Alt=true, Key=Keys.Right } },

    new KeyBoundAction
    (
      "CollapseHiddenBlockNearCursor",
      "Collapse a fold",
      delegate(TextEditor2 editor) { editor.HideNextUnhiddenBlock(); }
    ) { Shortcut = new KeyBinding { Control=true, Alt=true, Key=Keys.Left } }

  }; // Actions
  /// <summary>
  /// Command whose Execute forwards the editor object to a stored handler. The first list entry
  /// wraps its anonymous method in ActionHandler explicitly, while the rest rely on implicit
  /// conversion, which gives the same result.
  /// </summary>
  public class KeyBoundAction : CommandBase
  {
    /// <summary>
    /// Handler for the editor action
    /// </summary>
    public delegate void ActionHandler(TextEditor2 editor);
    /// <summary>
    /// Set once by the constructor and called on every Execute.
    /// </summary>
    private ActionHandler actionHandler;


    /// <summary>
    /// Creates a new editor action.
    /// </summary>
    /// <param name="id">Unique textual identifier for the action</param>
    /// <param name="title">Title that appears in visible locations for the menu</param>
    /// <param name="handler">Pointer to a function handling this command</param>
    public KeyBoundAction(string id, string title, ActionHandler handler) : base(id,title)
    {
      actionHandler=handler;
    }


    /// <summary>
    /// Invokes the action
    /// </summary>
    /// <param name="editor">Editor to work on</param>
    public override void Execute(object editor)
    {
      // The cast with as passes null to the handler when the argument is not a TextEditor2.
      actionHandler(editor as TextEditor2);
    }
  } // KeyBoundAction
}
