/*
 * Runs the finish/cancel step of an activation flow. The Finished command may download a ClickOnce
 * file group named "gadget" and report its percentage through GadgetProgress. It then
 * shell-launches the downloaded gadget file and raises the bubbling ActivationComplete event after
 * a short delay. Command handlers are registered once per class in the static constructor and get
 * the control as the sender, so per-instance state lives in properties that raise PropertyChanged
 * for bindings. Finished sets IsRunning to true, and only raising ActivationComplete clears it, so
 * IsIdle can gate buttons while work is pending.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Deployment.Application;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Windows.Threading;
using Yahoo.Shared;

namespace Yahoo.Messenger.Skins
{

    public partial class ActivationControl : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        #region Members...

        /* INotifyPropertyChanged */
        event PropertyChangedEventHandler _propertyChangedEvent;
        /// <summary>
        /// Invokes the private backing delegate that the explicit PropertyChanged accessors add to
        /// and remove from; with no subscribers nothing happens.
        /// </summary>
        protected void RaisePropertyChanged(string propName)
        {
            if (_propertyChangedEvent != null)
            {
                _propertyChangedEvent(this, new PropertyChangedEventArgs(propName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _propertyChangedEvent += value; }
            remove { _propertyChangedEvent -= value; }
        }

        #endregion

        #region Dependency Property Fields

        #endregion

        #region Event Fields

        /// <summary>
        /// Bubbling routed event registered in the static constructor, so an ancestor element can
        /// listen for completion without holding a reference to this control.
        /// </summary>
        public static readonly RoutedEvent ActivationCompleteEvent;
        #endregion

        #region Command handlers

        /// <summary>
        /// Class-level bindings make every instance handle Finished and Cancel when those commands
        /// route to it; the handlers are static and recover the instance from the sender.
        /// </summary>
        static ActivationControl()
        {
            ActivationCompleteEvent = EventManager.RegisterRoutedEvent("ActivationComplete", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ActivationControl));

            CommandManager.RegisterClassCommandBinding(
                typeof(ActivationControl),
                new CommandBinding(
                    ActivationCommands.Finished,
                    new ExecutedRoutedEventHandler(Finished_Execute)));

            CommandManager.RegisterClassCommandBinding(
                typeof(ActivationControl),
                new CommandBinding(
                    ActivationCommands.Cancel,
                    new ExecutedRoutedEventHandler(Cancel_Execute)));
        }

        /// <summary>
        /// Defaults to the OS-version check, so where that check is false, Finished completes at
        /// once without downloading anything.
        /// </summary>
        private bool _shouldDoGadgetInstall = OSUtils.IsWindowsVistaOrHigher;

        public ActivationControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        private bool _isRunning = false;

        /// <summary>
        /// Gets or sets whether command was run and gadget install in progress
        /// triggered by Finish button
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
            set 
            {
                if (_isRunning != value)
                {
                    _isRunning = value;
                    // IsIdle is computed from IsRunning and has no field of its own, so its change
                    // must be announced here together with IsRunning.
                    RaisePropertyChanged("IsRunning");
                    RaisePropertyChanged("IsIdle");
                }
            }
        }

        /// <summary>
        /// Gets whether ActivationControl is idle (not running).
        /// </summary>
        public bool IsIdle
        {
            get { return !IsRunning; }
        }

        /// <summary>
        /// Gets/sets if gadget install should install gadget.  If false, then gadget install is faked and always completes. 
        /// This property cannot be changed after activation runs (see IsRunning).
        /// </summary>
        public bool ShouldDoGadgetInstall
        {
            get 
            { 
                return _shouldDoGadgetInstall; 
            }
            set 
            {
                if (_shouldDoGadgetInstall != value)
                {
                    _shouldDoGadgetInstall = value;
                    RaisePropertyChanged("ShouldDoGadgetInstall");
                }
            }
        }

        /// <summary>
        /// 0 means nothing reported yet; the download callback copies the deployment's percentage
        /// and completion forces 100.
        /// </summary>
        private int _gadgetProgress = 0;

        /// <summary>
        /// Gets the progress (as a percentage 1-100 or 0 for none) of the gadget download/install process started
        /// when the user clicks Finish (ActivationCommands.Finished).
        /// </summary>
        public int GadgetProgress
        {
            get { return _gadgetProgress; }
            set 
            { 
                if (_gadgetProgress != value)
                {
                    _gadgetProgress = value;
                    RaisePropertyChanged("GadgetProgress");
                }
            }
        }

        #endregion

        #region Events

        public event RoutedEventHandler ActivationComplete
        {
            add { AddHandler(ActivationCompleteEvent, value); }
            remove { RemoveHandler(ActivationCompleteEvent, value); }
        }

        /// <summary>
        /// Raises the event first and then clears IsRunning, so handlers still see the control as
        /// running while they react.
        /// </summary>
        private void RaiseActivationComplete()
        {
            RaiseEvent(new RoutedEventArgs(ActivationCompleteEvent));
            this.IsRunning = false;
        }

        /// <summary>
        /// Defers completion on the dispatcher by delay milliseconds; for example 500 gives a
        /// launched process half a second before listeners hear about it. The timer stops itself on
        /// its first tick, so the event fires once per call.
        /// </summary>
        private void RaiseActivationComplete(uint delay)
        {
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal);
            timer.Interval = TimeSpan.FromMilliseconds(delay);
            timer.Tick += delegate(object tickSender, EventArgs tickArgs)
            {
                timer.Stop();
                RaiseActivationComplete();
            };
            timer.Start();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Marks the control running, then either completes immediately when gadget install is off,
        /// or, for a ClickOnce-deployed app, starts an asynchronous download of the "gadget" file
        /// group whose completion launches the file and finishes activation; an app that is not
        /// network deployed completes immediately too.
        /// </summary>
        private static void Finished_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ActivationControl ac = sender as ActivationControl;
            if (ac != null)
            {
                ac.IsRunning = true;
                if (ac.ShouldDoGadgetInstall)
                {
                    if (ApplicationDeployment.IsNetworkDeployed)
                    {
                        // Trigger gadget install
                        // setup progress handlers
                        DownloadFileGroupCompletedEventHandler completedHandler = null;
                        // Progress notifications copy the deployment's percentage straight into
                        // GadgetProgress for binding.
                        DeploymentProgressChangedEventHandler progressHandler = delegate(object progressSender, DeploymentProgressChangedEventArgs progressArgs)
                        {
                            ac.GadgetProgress = progressArgs.ProgressPercentage;
                        };
                        // Declared before assignment so the anonymous method can unsubscribe
                        // itself; both handlers come off the shared CurrentDeployment on
                        // completion so a later Finished run does not stack duplicate handlers.
                        completedHandler = delegate(object completedSender, DownloadFileGroupCompletedEventArgs completedArgs)
                        {
                            ac.GadgetProgress = 100;
                            ApplicationDeployment.CurrentDeployment.DownloadFileGroupCompleted -= completedHandler;
                            ApplicationDeployment.CurrentDeployment.DownloadFileGroupProgressChanged -= progressHandler;

                            // Run gadget install (gadget overwrites itself if really installed).
                            try
                            {
                                // The gadget file is looked for beside the entry assembly; shell
                                // execution lets the OS open it with whatever handler is
                                // registered for its type.
                                string pth = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                                string fnm = Path.Combine(pth, "Yahoo.Messenger.gadget");
                                Process p = new Process();
                                p.StartInfo.FileName = fnm;
                                p.StartInfo.WorkingDirectory = pth;
                                p.StartInfo.UseShellExecute = true;
                                p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                                // With ErrorDialog off and the empty catch, a missing file or
                                // launch failure is swallowed and activation still completes
                                // below.
                                p.StartInfo.ErrorDialog = false;                            
                                p.Start();
                            }
                            catch
                            {

                            }
                            
                            // Completes after 500 ms whether or not the launch succeeded.
                            ac.RaiseActivationComplete(500);
                        };
                        // Handlers are attached before DownloadFileGroupAsync starts so no
                        // progress or completion notification can be missed.
                        ApplicationDeployment.CurrentDeployment.DownloadFileGroupCompleted += completedHandler;
                        ApplicationDeployment.CurrentDeployment.DownloadFileGroupProgressChanged += progressHandler;
                        ApplicationDeployment.CurrentDeployment.DownloadFileGroupAsync("gadget");                        
                    }
                    else
                    {
                        // Not network deployed: no gadget group to download
                        ac.RaiseActivationComplete();
                    }
                }
                else
                {
                    // DON'T Trigger gadget install
                    ac.RaiseActivationComplete();
                }
            }
        }

        /// <summary>
        /// Completes immediately without touching any download already under way; IsRunning returns
        /// to false.
        /// </summary>
        private static void Cancel_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            (sender as ActivationControl).RaiseActivationComplete();
        }

        #endregion

    }

    /// <summary>
    /// Commands for Activation/ActivationControl.
    /// </summary>
    public static class ActivationCommands
    {
        /// <summary>
        /// Routed commands handled by ActivationControl's class bindings; a source inside the
        /// control raises them and the route reaches the control instance.
        /// </summary>
        public static RoutedCommand Finished = new RoutedCommand("Finished", typeof(ActivationCommands));
        public static RoutedCommand Cancel = new RoutedCommand("Cancel", typeof(ActivationCommands));
    }
}
