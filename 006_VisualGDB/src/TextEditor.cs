using System;
using System.Collections.Generic;

public partial class TextEditor : SmartScrollBar
{
    bool mReadOnly;
    bool ext_text_changed;

    /// <summary>
    /// Возвращает или задает частное состояние редактора, заключающееся в отсутствии регистрации в редакторе изменений текстовых
    /// </summary>
    public bool IsReadOnly
    {
        get { return mReadOnly; }
        set { mReadOnly = value; }
    }

    EditableTextBuffer editor2
    {
        get { return (EditableTextBuffer)Buffer; }
    }

    /// <summary>
    /// Доступ к текстовому интерфейсу редактора
    /// </summary>
    protected EditableTextBuffer Document
    {
        get { return (EditableTextBuffer)Buffer; }
    }

    #region Отмена/повтор действий пользователя
    /// <summary>
    /// Undo history: Do pushes onto backStack; Undo moves the action to forwardStack, and Redo
    /// moves it back.
    /// </summary>
    Stack<EditAction> backStack = new Stack<EditAction>();
    Stack<EditAction> forwardStack = new Stack<EditAction>();

    protected bool mergeAdjacent = true;

    public TextEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs the action first and records it only afterwards, so an action that throws in Redo never
    /// enters the history. Any new action clears the redo stack.
    /// </summary>
    void Do(EditAction context)
    {
        context.Redo(this);

        if (forwardStack.Count > 0)
            forwardStack.Clear();

        backStack.Push(context);
    }

    /// <summary>
    /// Отменяет последнее совершенное действие
    /// </summary>
    public void Undo()
    {
        if (backStack.Count > 0)
        {
            EditAction EditAction1 = backStack.Pop();
            EditAction1.Undo(this);
            forwardStack.Push(EditAction1);
            Redraw();
        }
    }

    /// <summary>
    /// Выполняет последнее отмененное действие
    /// </summary>
    public void Redo()
    {
        if (forwardStack.Count > 0)
        {
            EditAction EditAction1 = forwardStack.Pop();
            EditAction1.Redo(this);
            backStack.Push(EditAction1);
        }

        Redraw();
    }

    /// <summary>
    /// Удаляет лишние операции
    /// </summary>
    protected void ClearUndoStack()
    {
        backStack.Clear();
    }
    #endregion

    /// <summary>
    /// Возникает при изменении состояния модификации текста
    /// </summary>
    public event ModifiedChangedHandler ModifiedChanged;
    /// <summary>
    /// Возникает при изменении текста (внутренний текст изменен)
    /// </summary>
    public event SingleLineChangedHandler SingleLineChanged;
    /// <summary>
    /// Возникает в случае, если в текст внесены существенные изменения
    /// </summary>
    public event LinesChangedHandler LinesChanged;

    /// <summary>
    /// Setting the same value does not raise ModifiedChanged; the event fires only on a real
    /// transition.
    /// </summary>
    public bool IsModified
    {
        get
        {
            return ext_text_changed;
        }
        set
        {
            if (value == ext_text_changed)
                return;

            ext_text_changed = value;

            OnModifiedChanged();
        }
    }

    /// <summary>
    /// Called after every single-line edit. If the caret sits on the edited line past its new end,
    /// it is clamped to the line length, so a caret at column 10 on a line shortened to 6
    /// characters moves to 6.
    /// </summary>
    protected virtual void OnSingleLineChanged(int LineIndex, int realPosition, int removedLength, int insertedLength)
    {
        // Коррекция позиции курсора
        if (LineIndex == CaretPosition.Line)
        {
            string Line = Document.GetLine(LineIndex);
            if (CaretPosition.Column > Line.Length)
                SetCaretColumn(Line.Length);
        }

        if (SingleLineChanged != null)
            SingleLineChanged(this, LineIndex, realPosition, removedLength, insertedLength);

        IsModified = true;
    }

    /// <summary>
    /// Multi-line changes carry the old range (beginPos to endPos) and its replacement end
    /// (newEndPos); any such change marks the text as modified.
    /// </summary>
    protected virtual void OnLinesChanged(TextBuffer.TextPosition beginPos, TextBuffer.TextPosition endPos, TextBuffer.TextPosition newEndPos)
    {
        if (LinesChanged != null)
            LinesChanged(this, beginPos, endPos, newEndPos);
        IsModified = true;
    }

    protected virtual void OnModifiedChanged()
    {
        if (ModifiedChanged != null)
            ModifiedChanged(this, ext_text_changed);
    }

    /// <summary>
    /// Удаляет лишние операции
    /// </summary>
    protected override void ResetLayout()
    {
        base.ResetLayout();
        this.backStack.Clear();
        this.forwardStack.Clear();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();

        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
    }
    #endregion

    private System.ComponentModel.IContainer components;

    public delegate void LinesChangedHandler(TextEditor sender, TextBuffer.TextPosition beginPos, TextBuffer.TextPosition endPos, TextBuffer.TextPosition newEndPos);
    public delegate void ModifiedChangedHandler(TextEditor sender, bool IsModified);
    public delegate void SingleLineChangedHandler(TextEditor sender, int LineIndex, int realPosition, int removedLength, int insertedLength);
}
