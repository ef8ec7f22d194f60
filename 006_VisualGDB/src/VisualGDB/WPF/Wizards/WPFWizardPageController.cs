/*
 * Base class for a wizard page that pairs a WPF element with a title and links it to the wizard
 * through events. PreparePage and CommitPage fire ConfigurePage, ImportData or ExportData
 * depending on the mode. CurrentErrorMessage and CanGoPastThisPage report whether the page's
 * inputs are acceptable. Subclasses validate in CheckInputsAndReturnErrorIfAny and call
 * RaiseInputsValidChangedEvent after inputs change, so the cached message is rebuilt.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace VisualGDB.WPF.Wizards
{
    class WPFWizardPageController : INotifyPropertyChanged
    {
        public UIElement Control { get; }
        public string Title { get; }
        bool _PageEnabled = true;
        bool _CachedErrorMessageValid;  //Errors may be expensive to generate, hence we need to cache them. This flag is false if the cached message must be regenerated.
        string _CachedErrorMessage;     //Errors may be expensive to generate, hence we need to cache them
        internal int AssignedIndex;

        protected WPFWizardPageController(UIElement control, string title)
        {
            Control = control;
            Title = title;
        }

        /// <summary>
        /// Builds a label such as "Target [disabled] [active]" for a disabled page that is also
        /// active.
        /// </summary>
        public override string ToString()
        {
            string ret = Title;
            if (!PageEnabled)
                ret += " [disabled]";
            if (IsActive)
                ret += " [active]";
            return ret;
        }

        public virtual void PreparePage(PageBase.ActivationMode activationMode)
        {
            // Activate runs ConfigurePage and Revisit runs ImportData; any other mode raises
            // nothing.
            if (activationMode == PageBase.ActivationMode.Activate)
                ConfigurePage?.Invoke(this);
            else if (activationMode == PageBase.ActivationMode.Revisit)
                ImportData?.Invoke(this);
        }

        public virtual void CommitPage(PageBase.CommitMode commitMode)
        {
            // Data is exported only for Advance; other commit modes leave the page's data
            // unexported.
            if (ExportData != null && commitMode == PageBase.CommitMode.Advance)
                ExportData.Invoke(this);
        }


        public delegate void PageDelegate(WPFWizardPageController page);

        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event Action<WPFWizardPageController> PageEnabledChanged;
        public event Action OnNextOrFinishRequested;


        public bool PageEnabled
        {
            get { return _PageEnabled; }
            set
            {
                // Setting the same value raises nothing; a real change notifies PageEnabledChanged
                // before PropertyChanged.
                if (_PageEnabled == value)
                    return;
                _PageEnabled = value;
                PageEnabledChanged?.Invoke(this);
                OnPropertyChanged(nameof(PageEnabled));
            }
        }

        protected void RequestNextOrFinish() { OnNextOrFinishRequested?.Invoke(); }

        bool _IsActive;
        public bool IsActive
        {
            get { return _IsActive; }
            set { _IsActive = value; OnPropertyChanged(nameof(IsActive)); }
        }

        public string CurrentErrorMessage
        {
            get
            {
                // Validation runs at most once until RaiseInputsValidChangedEvent invalidates the
                // cache. An exception thrown during validation becomes the error message itself
                // and is cached like any other message.
                if (!_CachedErrorMessageValid)
                {
                    try
                    {
                        _CachedErrorMessage = CheckInputsAndReturnErrorIfAny();
                    }
                    catch (Exception ex)
                    {
                        _CachedErrorMessage = ex.Message;
                    }
                    _CachedErrorMessageValid = true;
                }
                return _CachedErrorMessage;
            }
        }

        /// <summary>
        /// Only a null message lets the user past this page; an empty string still counts as an
        /// error.
        /// </summary>
        public bool CanGoPastThisPage => CurrentErrorMessage == null;

        public event PageDelegate ConfigurePage;

        public virtual string CheckInputsAndReturnErrorIfAny() { return null; }
        public virtual bool AlwaysShowFinishButton() { return false; }
        public event PageDelegate ImportData, ExportData;

        public event Action<WPFWizardPageController> InputsValidChanged;
        public event Action PageVisibilityChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaiseInputsValidChangedEvent()
        {
            // The cache is cleared at once, so reads made before the queued callback revalidate.
            // It is cleared again inside the callback, so any message computed in between is
            // discarded before listeners are notified. Exceptions thrown by listeners are
            // swallowed.
            _CachedErrorMessageValid = false;
            Control.Dispatcher.BeginInvoke((Action)(() =>
            {
                _CachedErrorMessageValid = false;
                try
                {
                    InputsValidChanged?.Invoke(this);
                } catch { }
            }));
        }

        protected void RaiseUpdatePageVisibilityEvent()
        {
            PageVisibilityChanged?.Invoke();
        }

        public event Action FocusMainControlRequested;

        public virtual void FocusMainControl()
        {
            FocusMainControlRequested?.Invoke();
        }
    }
}
