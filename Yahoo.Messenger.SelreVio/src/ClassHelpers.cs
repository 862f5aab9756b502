/*
 * Defines the event-argument types, a routed command, a group-name list, a skin registry and the
 * smiley model and presenter used by the client's views. Login, contact and current-user event
 * arguments carry objects from YMAOManaged to event handlers. GroupNameManager keeps non-empty
 * names that are unique under a case-insensitive comparison. SkinDefinition creates a skin object
 * from an assembly name and a type name and merges that skin's resources into the application,
 * while the SkinManager singleton tears down the old skin before it builds the new one and raises
 * events around each step. Smiley and SmileyCollection are filled by XML serialization, and
 * SmileyContentPresenter loads a smiley's template and plays, pauses or stops that template's
 * storyboard as the element's enabled state, visibility and scroll position change.
 */
using System;
using System.Collections.Generic;
using YMAOManaged;
using System.ComponentModel;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Yahoo.SharedWPF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using System.IO;
using System.Security.Principal;
using System.Collections;
using System.Xml.Serialization;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.SelreVio
{
    #region custom event args, commands
    // used for session login and join events
    public class LoginEventArgs : EventArgs
    {
        /// <summary>
        /// Backing fields for User and FailArgs; _args stays null unless the two-argument
        /// constructor is used, so a handler must check FailArgs for null before it reads it.
        /// </summary>
        private DiabloMyself _user;
        private LogoffFailedArgs _args;

        public LoginEventArgs(DiabloMyself user)
        {
            User = user;
        }

        /// <summary>
        /// Carries the user together with the failure details; both setters are public, so either
        /// value can still be replaced after construction.
        /// </summary>
        public LoginEventArgs(DiabloMyself user, LogoffFailedArgs args)
        {
            User = user;
            FailArgs = args;
        }

        public DiabloMyself User { get { return _user; } set { _user = value; } }
        public LogoffFailedArgs FailArgs { get { return _args; } set { _args = value; } }
    }

    /// <summary>
    /// Our buddy event args
    /// </summary>
    public class BuddyEventArgs : EventArgs
    {
        private DiabloUser _buddy;

        /// <summary>
        /// Buddy has a protected setter, so after construction only this class or a subclass can
        /// change the contact it carries.
        /// </summary>
        public BuddyEventArgs(DiabloUser b)
        {
            Buddy = b;
        }

        public DiabloUser Buddy
        {
            get { return _buddy; }
            protected set { _buddy = value; }
        }

    }

    public class MyselfEventArgs : EventArgs
    {
        private DiabloMyself _buddy;

        /// <summary>
        /// Same shape as BuddyEventArgs but for the current-user type; the value read back through
        /// Myself is the one passed in here.
        /// </summary>
        public MyselfEventArgs(DiabloMyself b)
        {
            Myself = b;
        }

        public DiabloMyself Myself
        {
            get { return _buddy; }
            protected set { _buddy = value; }
        }

    }

    public class CurrentUserPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        DiabloMyself _buddy;
        /// <summary>
        /// The property name goes to PropertyChangedEventArgs, which reports it as PropertyName;
        /// User has no setter, so the user object is fixed at construction.
        /// </summary>
        public CurrentUserPropertyChangedEventArgs(DiabloMyself b, string prop) : base(prop)
        {
            _buddy = b;
        }

        public DiabloMyself User
        {
            get
            {
                return _buddy;
            }
        }
    }

    // SessionManagerCommands

    public static class SessionManagerCommands
    {
        /// <summary>
        /// A single static command instance shared by every binding; it does nothing until a
        /// CommandBinding somewhere in the element tree handles it.
        /// </summary>
        public static RoutedCommand ForgetUser = new RoutedCommand("ForgetUser", typeof(SessionManagerCommands));
    }
    #endregion

    #region Group Helper Class

    /// <summary>
    /// Keeps names non-empty and unique by filtering inside the two collection hooks that every
    /// Add, Insert and indexer assignment passes through. A rejected item is dropped silently: no
    /// exception is thrown and no CollectionChanged is raised.
    /// </summary>
    public class GroupNameManager : ObservableCollection<string>
    {

        public GroupNameManager()
            : base()
        {
        }

        /// <summary>
        /// Each copied name goes through InsertItem, so the copy is filtered the same way; passing
        /// null throws when foreach enumerates it.
        /// </summary>
        public GroupNameManager(GroupNameManager orig) : base()
        {
            foreach (string item in orig) this.Add(item);
        }

        protected override void InsertItem(int index, string item)
        {
            // only insert non-empty, non-dup items
            if (!string.IsNullOrEmpty(item) && !this.Contains(item))
            {
                // Example: with "Friends" already present, Add("friends") reaches InsertItem, the
                // case-insensitive IndexOf finds index 0, and nothing is inserted.
                base.InsertItem(index, item);
            }
        }

        /// <summary>
        /// Contains also checks the slot being replaced, so assigning "Work" over "work" at the
        /// same index is rejected and the old spelling stays.
        /// </summary>
        protected override void SetItem(int index, string item)
        {
            // only insert non-empty, non-dup items
            if (!string.IsNullOrEmpty(item) && !this.Contains(item))
            {
                base.SetItem(index, item);
            }
        }

        /// <summary>
        /// Hides the base Contains with the case-insensitive search; a call made through a
        /// Collection&lt;string&gt; reference still uses the base comparison.
        /// </summary>
        public bool Contains(string item)
        {
            return this.IndexOf(item) >= 0;
        }

        // removes if found. Otherwise, does nothing
        public void Remove(string name)
        {
            // Returns nothing, so the caller can't tell whether a name was removed; with
            // duplicates barred, at most one entry can match.
            int index = this.IndexOf(name);
            if (index >= 0) this.RemoveAt(index);
        }

        // does a case-insensitive search
        public int IndexOf(string item)
        {
            // Scans from the last item to the first; string.Compare with ignoreCase true treats
            // "Family" and "FAMILY" as equal under the current culture. Entries are never null or
            // empty, so a null argument always returns -1.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                if (string.Compare(this[i], item, true) == 0) return i;
            }
            return -1;
        }
    }
    #endregion

    #region SkinManager: Helper class for skin definition
    /// <summary>
    /// Describes one skin by display name plus the assembly and type names used to instantiate it,
    /// and caches the live skin object; every setter calls RaisePropertyChanged without first
    /// comparing the old and new values.
    /// </summary>
    public class SkinDefinition : INotifyPropertyChangedImpl
    {
        private string _name = "";
        private string _assemblyName = "";
        private string _typeName = "";
        /// <summary>
        /// Null until CreateSkinObject builds the object, and null again after DestroySkinObject.
        /// </summary>
        private IYmSkin _iymskin = null;

        public SkinDefinition() { }
        public SkinDefinition(string name, string assembly, string type)
        {
            Name = name;
            AssemblyName = assembly;
            TypeName = type;
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string AssemblyName
        {
            get { return _assemblyName; }
            set
            {
                _assemblyName = value;
                RaisePropertyChanged("AssemblyName");
            }
        }

        public string TypeName
        {
            get { return _typeName; }
            set
            {
                _typeName = value;
                RaisePropertyChanged("TypeName");
            }
        }

        /// <summary>
        /// Creates the skin on the first call and caches it, so later calls return the same object
        /// without merging its resources again or calling Init a second time. Every exception is
        /// caught here; if the instance is never created, the method returns null and a later call
        /// tries again.
        /// </summary>
        public IYmSkin CreateSkinObject()
        {
            if (_iymskin == null)
            {
                try
                {
                    if (_iymskin == null) // maybe someone set a new one!
                    {
                        // CreateInstanceAndUnwrap loads the assembly by its display name into the
                        // current app domain and runs the type's public parameterless constructor.
                        _iymskin = AppDomain.CurrentDomain.CreateInstanceAndUnwrap(AssemblyName, TypeName) as IYmSkin;
                        // n.b. -- resource may well be null....
                        if (_iymskin.Resources != null)
                            Application.Current.Resources.MergedDictionaries.Add(_iymskin.Resources);
                        // Init runs after the merge, so a lookup through application resources
                        // during Init can already find the skin's own keys.
                        _iymskin.Init();
                    }
                }
                catch (ArgumentNullException ane)
                {
                }
                catch (MissingMethodException mme)
                {
                }
                catch (TypeLoadException tle)
                {
                }
                catch (System.IO.FileNotFoundException fne)
                {
                }
                catch (MethodAccessException mae)
                {
                }
                catch (AppDomainUnloadedException aue)
                {
                }
                catch (BadImageFormatException bife)
                {
                }
                catch (System.IO.FileLoadException fle)
                {
                }
                catch (Exception e)
                {
                }
            }
            // Returns the cached object, which is null when creation failed.
            return _iymskin;
        }

        /// <summary>
        /// Reverses CreateSkinObject. Shutdown runs while the skin's resources are still merged;
        /// the dictionary is then removed and the cache cleared, so the next CreateSkinObject
        /// builds a fresh instance. Does nothing when no object exists.
        /// </summary>
        public void DestroySkinObject()
        {
            if (_iymskin != null)
            {
                _iymskin.Shutdown();
                try
                {
                    if (_iymskin.Resources != null)
                        Application.Current.Resources.MergedDictionaries.Remove(_iymskin.Resources);
                }
                catch (NullReferenceException ex)
                {
                    // will only happen if the skin returns a null for Resources AND it fails to load BEFORE it's ever
                    // successfully loaded.
                }
                _iymskin = null;
            }
        }

        /// <summary>
        /// Read-only view of the cache; reading it never triggers creation, unlike
        /// CreateSkinObject.
        /// </summary>
        public IYmSkin SkinObject { get { return _iymskin; } }

    };

    /// <summary>
    /// List of known skins with one selected skin; the constructor is protected, so callers get the
    /// instance through Current.
    /// </summary>
    public class SkinManager : ObservableCollection<SkinDefinition>
    {
        private static SkinManager _current = null;

        protected SkinManager() : base() { }

        public event EventHandler CurrentSkinChanged;
        protected void OnCurrentSkinChanged()
        {
            // All three events pass this collection as sender and an empty EventArgs; handlers
            // read CurrentSkin for details.
            if (this.CurrentSkinChanged != null) this.CurrentSkinChanged(this, new EventArgs());
        }

        public event EventHandler CurrentSkinObjectDestroyed;
        protected void OnCurrentSkinObjectDestroyed()
        {
            if (this.CurrentSkinObjectDestroyed != null) this.CurrentSkinObjectDestroyed(this, new EventArgs());
        }

        public event EventHandler CurrentSkinObjectCreated;
        protected void OnCurrentSkinObjectCreated()
        {
            if (this.CurrentSkinObjectCreated != null) this.CurrentSkinObjectCreated(this, new EventArgs());
        }

        // enable or disable the current skin
        public static void ShowUI(bool bShow)
        {
            // Does nothing when no skin is selected or when its object was never created;
            // otherwise bShow is passed to the skin's SetVisible.
            if (Current.CurrentSkin != null && Current.CurrentSkin.SkinObject != null)
            {
                Current.CurrentSkin.SkinObject.SetVisible(bShow);
            }
        }

        public static SkinManager Current
        {
            get
            {
                // Created on the first read of Current and reused afterwards, so Current never
                // returns null.
                if (_current == null) _current = new SkinManager();
                return _current;
            }
        }

        private SkinDefinition _currentSkin = null;
        public SkinDefinition CurrentSkin
        {
            get { return _currentSkin; }
            set
            {
                // destroy the old skin if necessary
                if (_currentSkin != null)
                {
                    // The old object is shut down and its resources unmerged before any event
                    // fires. Assigning the same definition again still takes this path, so its
                    // object is destroyed and rebuilt.
                    _currentSkin.DestroySkinObject();
                    this.OnCurrentSkinObjectDestroyed();
                    _currentSkin = null;
                }
                // Assigning null ends here with no skin selected; only the destroyed and changed
                // notifications fire.
                _currentSkin = value;
                // Uses ObservableCollection's protected OnPropertyChanged, so a binding to
                // CurrentSkin on this collection is told about the change before
                // CurrentSkinChanged fires.
                this.OnPropertyChanged(new PropertyChangedEventArgs("CurrentSkin"));
                this.OnCurrentSkinChanged();
                // hey, it's new, let's create it!!
                if (_currentSkin != null)
                {
                    // The result of CreateSkinObject is not checked and CurrentSkinObjectCreated
                    // fires either way, so handlers must check CurrentSkin.SkinObject for null.
                    _currentSkin.CreateSkinObject();
                    this.OnCurrentSkinObjectCreated();
                }
            }

        }

        public SkinDefinition FindByName(string name)
        {
            foreach (SkinDefinition sd in this)
            {
                // Exact, case-sensitive match; nothing here blocks duplicate names, so the first
                // definition in list order wins.
                if (sd.Name == name) return sd;
            }
            return null;
        }

        public SkinDefinition FindByTypeName(string type)
        {
            foreach (SkinDefinition sd in this)
            {
                // Same first-match, case-sensitive search as FindByName, but on TypeName.
                if (sd.TypeName == type) return sd;
            }
            return null;
        }

        /// <summary>
        /// Utility functions
        /// </summary>
        public static string loadStringFromSkinResourceDictionary(string resourceKey, string defaultString)
        {
            // Falls back to defaultString when no skin is selected, the skin object was never
            // created, or the skin has no resource dictionary; otherwise
            // WpfUtils.loadStringFromResourceDictionary does the lookup with the same default.
            if (Current == null || Current.CurrentSkin == null || Current.CurrentSkin.SkinObject == null)
            {
                return defaultString;
            }
            ResourceDictionary rd = Current.CurrentSkin.SkinObject.Resources;
            if (rd == null) return defaultString;
            return WpfUtils.loadStringFromResourceDictionary(rd,
                resourceKey, defaultString);
        }
    }
    #endregion

    #region Smileys

    /*
    * MODEL (Business Objects)
    * Set of classes related to smileys.
    *  -- Smiley -- Data structure to define and locate a single smiley
    *  -- SmileyCollection -- ObservableCollection of Smileys for easy management.
    */


    /// <summary>
    /// Simple data structure containing info about a Smiley.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "smiley")]
    public class Smiley : INotifyPropertyChanged
    {
        #region Fields

        private string _name = string.Empty;
        private string _friendlyName = string.Empty;
        private string _regex = string.Empty;
        /// <summary>
        /// No initializer, so AltRegexPattern starts as null while RegexPattern starts empty;
        /// FindByRegexPattern skips a null or empty alternate.
        /// </summary>
        private string _altRegex;
        /// <summary>
        /// Seconds: SmileyContentPresenter.Init turns this into the position shown while the smiley
        /// is stopped.
        /// </summary>
        private double _thumbnailTime;
        private bool _isAnimated;
        private bool _isHidden;
        private string _templateFileUri = string.Empty;
        private Uri _thumbnailImageUri;
        /// <summary>
        /// Weak reference to the loaded template, so the template can be garbage-collected while
        /// nothing else holds it and is reloaded on the next SmileyTemplate read.
        /// </summary>
        private WeakReference _wrSmileyTemplate;
        #endregion Fields

        #region Constructors

        public Smiley()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Name, pattern, alt-pattern, animated and hidden map to XML attributes; FriendlyName,
        /// ThumbnailTime and TemplateFileUri have no attribute and are read and written as child
        /// elements, and the get-only SmileyTemplate is skipped.
        /// </summary>
        [XmlAttribute("name")]
        public string Name
        {
            get { return _name; }
            set
            {
                // Every setter in this class compares before assigning, so setting an unchanged
                // value raises no notification.
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                if (_friendlyName != value)
                {
                    _friendlyName = value;
                    RaisePropertyChanged("FriendlyName");
                }
            }
        }

        [XmlAttribute("pattern")]
        public string RegexPattern
        {
            get { return _regex; }
            set
            {
                if (_regex != value)
                {
                    _regex = value;
                    RaisePropertyChanged("RegexPattern");
                }
            }
        }

        [XmlAttribute("alt-pattern")]
        public string AltRegexPattern
        {
            get { return _altRegex; }
            set
            {
                if (_altRegex != value)
                {
                    _altRegex = value; RaisePropertyChanged("AltRegexPattern");
                }
            }
        }

        public double ThumbnailTime
        {
            get { return _thumbnailTime; }
            set
            {
                if (_thumbnailTime != value)
                {
                    _thumbnailTime = value;
                    RaisePropertyChanged("ThumbnailTime");
                }
            }
        }

        [XmlAttribute("animated")]
        public bool IsAnimated
        {
            get { return _isAnimated; }
            set
            {
                if (_isAnimated != value)
                {
                    _isAnimated = value;
                    RaisePropertyChanged("IsAnimated");
                    // Also announces InitialFrame, which this class does not define; listeners
                    // bound to that name re-read it whenever IsAnimated changes.
                    RaisePropertyChanged("InitialFrame");
                }
            }
        }

        [XmlAttribute("hidden")]
        public bool IsHidden
        {
            get { return _isHidden; }
            set
            {
                if (_isHidden != value)
                {
                    _isHidden = value;
                    RaisePropertyChanged("IsHidden");
                }
            }
        }

        /// <summary>
        /// Changing the URI does not clear the cache; while the weak reference is alive,
        /// SmileyTemplate keeps returning the template loaded from the previous URI.
        /// </summary>
        public string TemplateFileUri
        {
            get { return _templateFileUri; }
            set
            {
                if (_templateFileUri != value)
                {
                    _templateFileUri = value;
                    RaisePropertyChanged("TemplateFileUri");
                }
            }
        }

        public Uri ThumbnailImageUri
        {
            get { return _thumbnailImageUri; }
            set
            {
                if (_thumbnailImageUri != value)
                {
                    _thumbnailImageUri = value;
                    RaisePropertyChanged("ThumbnailImageUri");
                }
            }
        }

        /// <summary>
        /// Dynamically load DataTemplate from TemplateFileUri
        /// </summary>
        public DataTemplate SmileyTemplate
        {
            get
            {
                // Loads a template when nothing is cached or the cached one was collected; the
                // console lines only report which of the two cases occurred.
                if (_wrSmileyTemplate == null || !_wrSmileyTemplate.IsAlive)
                {
                    if (_wrSmileyTemplate == null)
                    {
                        System.Console.WriteLine("WEAK REF IS NULL");
                    }
                    else
                    {
                        System.Console.WriteLine("WEAK REF NOT ALIVE");
                    }
                    DataTemplate dt = LoadTemplate();
                    if (dt != null)
                    {
                        // Skipped when LoadTemplate returns null, for example when TemplateFileUri
                        // is empty, so the reference keeps its old state and the getter returns
                        // null.
                        _wrSmileyTemplate = new WeakReference(dt);
                        _wrSmileyTemplate.Target = dt;
                    }
                }
                // Once dt goes out of scope the template can be collected, so IsAlive is checked
                // again; if it was collected, Target is null and the cast passes that null
                // through.
                if (_wrSmileyTemplate != null && _wrSmileyTemplate.IsAlive)
                {
                    return ((_wrSmileyTemplate.Target as DataTemplate));
                }
                return null;
            }
        }

        #endregion Properties

        #region Private Methods

        /// <summary>
        /// Accepts a relative or absolute URI; Application.LoadComponent loads the XAML that the
        /// URI names, and a root that is not a DataTemplate makes the cast return null.
        /// </summary>
        private DataTemplate LoadTemplate()
        {
            DataTemplate template = null;
            if (!string.IsNullOrEmpty(TemplateFileUri))
            {
                Uri uri = new Uri(TemplateFileUri, UriKind.RelativeOrAbsolute);
                template = Application.LoadComponent(uri) as DataTemplate;
            }

            return template;
        }

        #endregion Private Methods

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion INotifyPropertyChanged Members
    }

    #region Smiley ContentPresenter

    /// <summary>
    /// Shows a Smiley through its template and drives that template's PART_RootStoryboard: each
    /// presenter clones the storyboard, begins it against itself with the template as name scope,
    /// and then plays, pauses, stops or seeks it. UpdatePlayingState decides whether it runs.
    /// </summary>
    public class SmileyContentPresenter : ContentPresenter, INotifyPropertyChanged
    {
        #region Fields and Properties

        private Storyboard _sb;
        /// <summary>
        /// True only once Begin has been called on the current clone, and reset whenever the
        /// storyboard is replaced; IsAnimationActiveOrFilling requires it, so no clock state is
        /// queried for a storyboard this element never began.
        /// </summary>
        private bool _animationApplied = false;

        /// <summary>
        /// When true, moving the mouse over the smiley restores playback after a Pause, a Stop or a
        /// completed run.
        /// </summary>
        private bool _playOnMouseEnter = true;
        public bool PlayOnMouseEnter
        {
            get { return _playOnMouseEnter; }
            set
            {
                if (_playOnMouseEnter != value)
                {
                    _playOnMouseEnter = value;
                    RaisePropertyChanged("PlayOnMouseEnter");
                }
            }
        }

        private bool _useSmartPlaying = true;
        /// <summary>
        /// This flag determines whether animations should only play when
        /// the control/window is visible/focused, and finally is animation within ScrollViewer's view.
        /// </summary>
        public bool UseSmartPlaying
        {
            get { return _useSmartPlaying; }
            set
            {
                if (_useSmartPlaying != value)
                {
                    _useSmartPlaying = value;
                    RaisePropertyChanged("UseSmartPlaying");
                }
            }
        }

        /// <summary>
        /// With smart playing, all four inputs must hold: the resume flag, IsEnabled, IsVisible and
        /// IsScrolledIntoView. A visible, enabled smiley scrolled out of view therefore stops.
        /// Without smart playing only IsEnabled counts. Window activation is not an input; its
        /// handlers only re-run this evaluation.
        /// </summary>
        private void UpdatePlayingState()
        {
            if (this.UseSmartPlaying)
            {
                this.IsPlaying = this._resumeOnVisibilityChange && this.IsEnabled && this.IsVisible && this.IsScrolledIntoView;
            }
            else
            {
                this.IsPlaying = this.IsEnabled;
            }
        }

        /// <summary>
        /// Starts true, so a smiley with no ScrollViewer ancestor, which never gets scroll events,
        /// counts as in view.
        /// </summary>
        private bool _isScrolledIntoView = true;
        protected bool IsScrolledIntoView
        {
            get { return _isScrolledIntoView; }
            set
            {
                if (_isScrolledIntoView != value)
                {
                    _isScrolledIntoView = value;
                    UpdatePlayingState();
                }
            }
        }

        public Smiley Smiley
        {
            get { return (Smiley)GetValue(SmileyProperty); }
            set { SetValue(SmileyProperty, value); }
        }
        /// <summary>
        /// Clearing Content and ContentTemplate first makes UpdateContentAndTemplate fetch the new
        /// smiley's template instead of keeping the old one; before Loaded that call does nothing,
        /// and the Loaded handler fills them later.
        /// </summary>
        public static readonly DependencyProperty SmileyProperty =
            DependencyProperty.Register("Smiley", typeof(Smiley), typeof(SmileyContentPresenter), new UIPropertyMetadata(null, (obj, args) =>
            {
                SmileyContentPresenter scp = obj as SmileyContentPresenter;
                scp.Content = null;
                scp.ContentTemplate = null;
                scp.UpdateContentAndTemplate();
            }
));

        /// <summary>
        /// Set on every clock tick from the clock's CurrentIteration.
        /// </summary>
        public int CurrentLoop
        {
            get { return (int)GetValue(CurrentLoopProperty); }
            set { SetValue(CurrentLoopProperty, value); }
        }
        /// <summary>
        /// We use CurrentLoopProperty internally within our control and xaml.
        /// </summary>
        public static readonly DependencyProperty CurrentLoopProperty =
           DependencyProperty.Register("CurrentLoop", typeof(int), typeof(SmileyContentPresenter), new UIPropertyMetadata(0));

        protected Storyboard Storyboard
        {
            get { return _sb; }
            set
            {
                // A replacement detaches the handlers from the old clone, clears _animationApplied
                // and attaches the handlers to a clone of the new storyboard. Each presenter
                // therefore owns a separate, modifiable copy, which Init needs when it sets
                // RepeatBehavior and SlipBehavior.
                if (_sb != value)
                {
                    if (_sb != null)
                    {
                        // Removing a fresh delegate for the same method works, because delegates
                        // compare equal by target and method.
                        _sb.CurrentTimeInvalidated -= new EventHandler(Storyboard_CurrentTimeInvalidated);
                        _sb.CurrentStateInvalidated -= new EventHandler(Storyboard_CurrentStateInvalidated);
                        _sb.Completed -= new EventHandler(Storyboard_Completed);
                    }

                    _animationApplied = false;

                    _sb = (value != null) ? value.Clone() : value;
                    if (_sb != null)
                    {
                        _sb.CurrentTimeInvalidated += new EventHandler(Storyboard_CurrentTimeInvalidated);
                        _sb.CurrentStateInvalidated += new EventHandler(Storyboard_CurrentStateInvalidated);
                        _sb.Completed += new EventHandler(Storyboard_Completed);
                    }

                }
            }
        }

        #region Init() and IsPlaying

        /// <summary>
        /// Picks up the root storyboard from the content template once the template has been applied.
        /// </summary>
        protected void Init()
        {
            // Stops any running clock and drops the storyboard before the template's one is picked
            // up again. Example: a Smiley with ThumbnailTime 1.5 gets a _stoppedPosition of 1.5 s;
            // other content gets zero.
            InternalStop();
            this.Storyboard = null;

            // Set stopped state
            _stoppedPosition = Content is Smiley ? TimeSpan.FromSeconds((Content as Smiley).ThumbnailTime) : TimeSpan.Zero;

            if (ContentTemplate != null)
            {
                // Only a storyboard stored under the key PART_RootStoryboard in the template's
                // resources is used; the Storyboard setter clones it.
                this.Storyboard = (ContentTemplate.Resources.Contains("PART_RootStoryboard") ? ContentTemplate.Resources["PART_RootStoryboard"] : null) as Storyboard;

                // Some static images have 0 duration, and animation does not progress.
                // Repeating for 10 seconds with the Grow slip behavior
                // so that repeated loops are not triggered. A template without one has nothing to set.
                if (this.Storyboard != null)
                {
                    this.Storyboard.RepeatBehavior = new RepeatBehavior(TimeSpan.FromSeconds(10));
                    // Example: a 2-second storyboard repeats five times within the 10 seconds before
                    // Completed fires, and the Completed handler then stops the smiley.
                    this.Storyboard.SlipBehavior = SlipBehavior.Grow;
                }

                // A disabled smiley is not begun; only the stopped position is applied.
                if (IsEnabled)
                {
                    EnsureAnimationStarted();
                }
                else 
                {
                    CurrentPosition = _stoppedPosition;
                }
            }
        }

        public bool IsPlaying
        {
            get
            {
                // Reports the clock's state, not the last value assigned: after completion, or
                // with no storyboard, it reads false even if true was set.
                return this.IsAnimationActiveOrFilling;
            }
            set
            {
                if (value)
                {
                    // InternalPlay only acts when the storyboard is not already running; a running
                    // one keeps its position.
                    InternalPlay();
                }
                else
                {
                    if (IsAnimationActiveOrFilling)
                    {
                        // Queue an actual seek aswell in storyboard's current state is invalidated
                        PendingSeekTime = _stoppedPosition;
                        // Stop fires CurrentStateInvalidated with the Stopped state, and that
                        // handler applies PendingSeekTime once the clock has actually stopped.
                        InternalStop();
                    }
                    else
                    {
                        // Already stopped, so the position is applied directly.
                        CurrentPosition = _stoppedPosition;
                    }
                }
                // Raised on every assignment, even when nothing changed.
                RaisePropertyChanged("IsPlaying");
            }
        }

        private TimeSpan? _pendingSeekTime = null;
        /// <summary>
        /// A position waiting for the clock to report Stopped; Storyboard_CurrentStateInvalidated
        /// applies it and resets it to null.
        /// </summary>
        public TimeSpan? PendingSeekTime
        {
            get { return _pendingSeekTime; }
            set
            {
                if (_pendingSeekTime != value)
                {
                    _pendingSeekTime = value;
                }
            }
        }

        /// <summary>
        /// Begins against this element, with ContentTemplate resolving the target names; the true
        /// argument makes the storyboard controllable, so Pause, Resume, Seek and Stop work later.
        /// Returns true only when it began the storyboard, which tells InternalPlay whether to
        /// resume and seek.
        /// </summary>
        protected bool EnsureAnimationStarted()
        {
            if (!IsAnimationActiveOrFilling && this.Storyboard != null)
            {
                _animationApplied = true;
                Storyboard.Begin(this, ContentTemplate, true);

                return true;
            }

            return false;
        }

        private bool IsAnimationActiveOrFilling
        {
            get
            {
                // Both Active and Filling count; only Stopped, or a storyboard never begun here,
                // reads as false.
                return this._animationApplied && this.Storyboard != null && Storyboard.GetCurrentState(this) != ClockState.Stopped;
            }
        }

        public void Seek(TimeSpan span)
        {
            this.CurrentPosition = span;
        }

        /// <summary>
        /// The getter returns the live clock time while running and the stored time otherwise; a
        /// null assignment is ignored.
        /// </summary>
        public TimeSpan? CurrentPosition
        {
            get
            {
                if (this.IsAnimationActiveOrFilling)
                {
                    return (Storyboard.GetCurrentTime(this));
                }
                else
                {
                    return _pausedPosition;
                }
            }
            set
            {
                if (value != null)
                {
                    if (this.IsAnimationActiveOrFilling)
                    {
                        if (Storyboard != null)
                        {
                            Storyboard.Seek(this, value.Value, TimeSeekOrigin.BeginTime);
                        }
                    }
                    else
                    {
                        _pausedPosition = value.Value;
                        // When the clock is not running, the time is stored and handed with the
                        // storyboard to SmileyUtils.WalkSmileyTreeAndSetCurrentTime; InternalPlay
                        // later seeks to the same stored time.
                        SmileyUtils.WalkSmileyTreeAndSetCurrentTime(this, Storyboard, _pausedPosition);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// _pausedPosition is where InternalPlay seeks after it begins the storyboard;
        /// _stoppedPosition is the ThumbnailTime position applied on stop.
        /// </summary>
        private TimeSpan _pausedPosition = TimeSpan.Zero;
        private TimeSpan _stoppedPosition = TimeSpan.Zero;

        #region Timeline control methods

        /// <summary>
        /// Pause, Stop and completion clear it; Play, mouse enter and enabling set it. Under smart
        /// playing, false keeps the smiley stopped whatever its visibility.
        /// </summary>
        private bool _resumeOnVisibilityChange = true;
        /// <summary>
        /// Only sets the flag and re-evaluates, so a hidden, disabled or scrolled-out smiley stays
        /// stopped until the other inputs also hold.
        /// </summary>
        public void Play()
        {
            _resumeOnVisibilityChange = true;
            UpdatePlayingState();
        }
        private void InternalPlay()
        {
            if (EnsureAnimationStarted())
            {
                // whether, we have already started or not, this resume
                // is not not hurting us. so let's issue resume first.
                // And then seek the pausedPosition...
                Storyboard.Resume(this);
                // Example: after Stop, the stopped handler applies _stoppedPosition through
                // CurrentPosition, which stores it in _pausedPosition, so a smiley with
                // ThumbnailTime 1.5 restarts at 1.5 s. After a Pause it continues from the saved
                // frame.
                Storyboard.Seek(this, _pausedPosition, TimeSeekOrigin.BeginTime);

            }
        }

        /// <summary>
        /// Clears the resume flag after pausing, so visibility and scroll changes no longer restart
        /// playback; mouse enter, Play or re-enabling does.
        /// </summary>
        public void Pause()
        {
            InternalPause();
            _resumeOnVisibilityChange = false;
        }
        /// <summary>
        /// Saves the clock time, then stops the clock and queues the same time as a pending seek,
        /// so the stopped element returns to the saved frame.
        /// </summary>
        private void InternalPause()
        {
            if (this.IsAnimationActiveOrFilling)
            {
                Storyboard.Pause(this);
                SaveCurrentTime();
                PendingSeekTime = _pausedPosition;
                InternalStop();
            }

        }
        private void SaveCurrentTime()
        {
            if (this.IsAnimationActiveOrFilling)
            {
                // Falls back to zero when the clock reports no current time.
                _pausedPosition = TimeSpan.Zero;
                TimeSpan? ts = Storyboard.GetCurrentTime(this);
                if (ts != null)
                {
                    _pausedPosition = (TimeSpan)ts;
                }
            }
        }
        /// <summary>
        /// Skipped for a storyboard this element never began.
        /// </summary>
        private void InternalStop()
        {
            if (IsAnimationActiveOrFilling && Storyboard != null)
            {
                Storyboard.Stop(this);
            }
        }

        /// <summary>
        /// Going through the IsPlaying setter stops a running clock and queues the stopped
        /// position; the resume flag is cleared afterwards.
        /// </summary>
        public void Stop()
        {
            IsPlaying = false;
            _resumeOnVisibilityChange = false;
        }
        #endregion

        #endregion Fields and Properties

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion Events
        /// <summary>
        /// Initializes a new instance of the <see cref="SmileyContentPresenter"/> class
        /// </summary>
        public SmileyContentPresenter()
        {
            // Loaded and IsVisibleChanged fill Content and ContentTemplate, and Unloaded clears
            // them.
            this.Loaded += new RoutedEventHandler(SmileyContentPresenter_Loaded);
            this.Unloaded += new RoutedEventHandler(SmileyContentPresenter_Unloaded);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(SmileyContentPresenter_IsVisibleChanged);
        }

        /// <summary>
        /// Content is not filled here; it waits for Loaded.
        /// </summary>
        public SmileyContentPresenter(Smiley smiley)
            : this()
        {
            Smiley = smiley;
        }

        #region Event Handlers

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // Purpose of this code is to reset the template property set by animation system
            ContentTemplate = null;
        }

        /// <summary>
        /// Each template application queues another Init, and Init stops and replaces any
        /// storyboard already in place.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // set up the storyboard once the template has been rendered
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new DispatcherOperationCallback(delegate(object obj)
            {
                Init();
                return null;
            }), null);
        }

        /// <summary>
        /// A new template makes the clone taken from the old one stale, so it is dropped here; the
        /// queued Init picks up the new one.
        /// </summary>
        protected override void OnTemplateChanged(DataTemplate oldTemplate, DataTemplate newTemplate)
        {
            base.OnTemplateChanged(oldTemplate, newTemplate);
            this.Storyboard = null;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (!PlayOnMouseEnter) return;

            // Mouse enter only restores the resume flag; the other inputs to UpdatePlayingState
            // still apply.
            if (!_resumeOnVisibilityChange)
            {
                _resumeOnVisibilityChange = true;
                UpdatePlayingState();
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Any content other than a Smiley fails at measure time; null content is allowed.
            if (Content != null && !(Content is Smiley))
            {
                throw new InvalidOperationException("Content must be a Smiley!");
            }
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// The window and ScrollViewer hooked on Loaded, kept so Unloaded can unhook them once the
        /// element has left the tree.
        /// </summary>
        private Window _window;
        private ScrollViewer _scrollViewer;

        void SmileyContentPresenter_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateContentAndTemplate();

            // The window and ScrollViewer are looked up here because before Loaded the element has
            // no window or visual parents to search.
            Window w = _window = Window.GetWindow(this);
            if (w != null)
            {
                w.Activated += new EventHandler(Window_Activated);
                w.Deactivated += new EventHandler(Window_Deactivated);
            }

            this.IsEnabledChanged += new DependencyPropertyChangedEventHandler(SmileyContentPresenter_IsEnabledChanged);

            ScrollViewer sv = _scrollViewer = WpfUtils.GetVisualParentOfType(this, typeof(ScrollViewer)) as ScrollViewer;
            // Without a ScrollViewer ancestor, IsScrolledIntoView keeps its initial true.
            if (sv != null)
            {
                sv.ScrollChanged += new ScrollChangedEventHandler(sv_ScrollChanged);
            }
        }

        void SmileyContentPresenter_Unloaded(object sender, RoutedEventArgs e)
        {
            // Because the template is cleared, the next load reads Smiley.SmileyTemplate again,
            // which reloads the template if the weak reference lost it.
            this.Content = null;
            this.ContentTemplate = null;

            // Loaded hooks these again, so the window keeps no unloaded presenter alive and each
            // handler is attached once.
            if (_window != null)
            {
                _window.Activated -= new EventHandler(Window_Activated);
                _window.Deactivated -= new EventHandler(Window_Deactivated);
            }
            this.IsEnabledChanged -= new DependencyPropertyChangedEventHandler(SmileyContentPresenter_IsEnabledChanged);
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged -= new ScrollChangedEventHandler(sv_ScrollChanged);
            }
        }

        void SmileyContentPresenter_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A presenter that becomes visible gets its template now, since
            // UpdateContentAndTemplate loads one only while visible; becoming hidden does not
            // clear it.
            UpdateContentAndTemplate();
        }

        void Window_Activated(object sender, EventArgs e)
        {
            UpdatePlayingState();
        }

        void Window_Deactivated(object sender, EventArgs e)
        {
            UpdatePlayingState();
        }

        void SmileyContentPresenter_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Enabling sets the resume flag and re-evaluates; disabling goes through Stop, which
            // also clears the flag.
            if (this.IsEnabled)
            {
                _resumeOnVisibilityChange = true;
                UpdatePlayingState();
            }
            else
            {
                Stop();
            }
        }

        void sv_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer sv = (sender as ScrollViewer);

            // Both corners are translated into the ScrollViewer's coordinates, and the smiley
            // counts as in view only when it lies wholly inside the viewport vertically. Example:
            // with ViewportHeight 200, a top at 190 and a height of 20 puts the bottom at 210, so
            // it is out of view. Horizontal position is not checked.
            Point p1 = this.TranslatePoint(new Point(0, 0), sv);
            Point p2 = this.TranslatePoint(new Point(this.ActualWidth, this.ActualHeight), sv);
            IsScrolledIntoView = (p1.Y >= 0 && p2.Y <= sv.ViewportHeight);
        }

        void UpdateContentAndTemplate()
        {
            // Does nothing before Loaded; a template is fetched only while visible and only when
            // none is set, so the current template stays until the Smiley changes or the element
            // unloads.
            if (IsLoaded)
            {
                Content = this.Smiley;
                if (IsVisible && ContentTemplate == null)
                {
                    ContentTemplate = this.Smiley == null ? null : this.Smiley.SmileyTemplate;
                }
            }
        }

        #endregion Event Handlers

        #region Storyboard events

        private static Random _randomGenerator = new Random();
        void Storyboard_CurrentTimeInvalidated(object sender, EventArgs e)
        {
            // sender is the storyboard's Clock, whose CurrentIteration is null when it is not
            // running, giving 0; CurrentPosition is announced on each tick because its getter
            // reads the clock.
            CurrentLoop = (sender as Clock).CurrentIteration ?? 0;
            RaisePropertyChanged("CurrentPosition");
        }

        void Storyboard_CurrentStateInvalidated(object sender, EventArgs e)
        {
            // By the time the clock reports Stopped, IsAnimationActiveOrFilling is false, so the
            // CurrentPosition setter stores the queued time instead of seeking a stopped clock.
            if ((sender as Clock).CurrentState == ClockState.Stopped)
            {
                if (PendingSeekTime != null)
                {
                    CurrentPosition = PendingSeekTime;
                    PendingSeekTime = null;
                }
            }
            // IsAnimationActiveOrFilling is private, but its name is still announced on every
            // state change.
            RaisePropertyChanged("IsAnimationActiveOrFilling");
        }

        void Storyboard_Completed(object sender, EventArgs e)
        {
            // After a completed run the smiley stays at its stopped position until mouse enter,
            // Play or re-enabling sets the flag again.
            _resumeOnVisibilityChange = false;
            Stop();
        }

        #endregion
    }

    #endregion

    #region SmileyCollection

    /// <summary>
    /// Collection of Smiley
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName="smileys")]
    public class SmileyCollection : ObservableCollection<Smiley>
    {
        #region Constructors

        public SmileyCollection()
            : base()
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Every Add or Insert passes through here, including the Add calls XmlSerializer makes
        /// while filling the collection. A null item throws ArgumentException, and a name already
        /// present throws InvalidOperationException, unlike GroupNameManager, which drops rejected
        /// items silently. Names compare case-sensitively, so "Smile" and "smile" can both be
        /// stored.
        /// </summary>
        protected override void InsertItem(int index, Smiley item)
        {
            if (item == null)
            {
                throw new ArgumentException("Smiley cannot be null");
            }

            if (this.FindByName(item.Name) != null)
            {
                throw new InvalidOperationException(string.Format("Smiley with the name {0} already exists", item.Name));
            }

            base.InsertItem(index, item);
        }

        // removes the smiley by the equivalent name if it's there
        public void Remove(string name)
        {
            // The exact-name lookup finds the instance, and base.Remove then removes that same
            // object.
            Smiley smiley = this.FindByName(name);
            if (smiley != null)
            {
                base.Remove(smiley);
            }
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first match in list order.
        /// </summary>
        public Smiley FindByName(string name)
        {
            foreach (Smiley smiley in this)
            {
                if (smiley.Name == name)
                {
                    return smiley;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike FindByName, this comparison ignores case. Each smiley's main pattern is checked
        /// before its alternate, and the first smiley in list order that matches either one wins.
        /// Example: if one smiley has the pattern ":)" and a later one has the alt-pattern ":)",
        /// the earlier smiley is returned.
        /// </summary>
        public Smiley FindByRegexPattern(string regex)
        {
            foreach (Smiley smiley in this)
            {
                if (string.Compare(smiley.RegexPattern, regex, true) == 0)
                {
                    return smiley;
                }
                if (!string.IsNullOrEmpty(smiley.AltRegexPattern))
                {
                    if (string.Compare(smiley.AltRegexPattern, regex, true) == 0)
                    {
                        return smiley;
                    }
                }
            }
            return null;
        }

        #endregion Methods
    }

    #endregion

    #endregion
}
