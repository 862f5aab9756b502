/*
 * Runs a WCF duplex service that pushes the messenger session's current user and chosen buddies to
 * connected clients, and runs routed commands for them. PerCall makes a new service object for
 * each request, so the callback list, the watched-buddy collection, the cached command types and
 * the command target are all static and shared. Clients register their callback channel with
 * Connect and drop it with Disconnect. The static constructor hooks session events, and these,
 * together with property changes of watched buddies, are broadcast to every registered channel. A
 * channel that throws a communication or disposal error during a broadcast is removed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.YmDataTransfer;
using System;
using System.Windows.Input;
using System.Windows;

namespace Yahoo.Messenger.YmAppServices
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public partial class YmAppService : IYmAppService
    {
        /// <summary>
        /// Registered client channels. Connect's Contains check keeps a channel from being added
        /// twice, so it gets each broadcast once.
        /// </summary>
        static List<IYmAppServiceCallback> m_Callbacks;
        static BuddyCollection _buddiesWeCareAbout;

        /// <summary>
        /// Runs once per process, before the type is first used, so the session subscriptions exist
        /// before any client connects and are never removed.
        /// </summary>
        static YmAppService()
        {
            m_Callbacks = new List<IYmAppServiceCallback>();
            SessionManager.Current.CurrentUserChanged += new EventHandler<MyselfEventArgs>(SessionManager_CurrentUserChanged);
            SessionManager.Current.CurrentUserPropertyChanged += new EventHandler<CurrentUserPropertyChangedEventArgs>(SessionManager_CurrentUserPropertyChanged);
        }

        public void Connect()
        {
            // The callback channel of the client making this call. It is only available inside a
            // service operation.
            var callback = OperationContext.Current.GetCallbackChannel<IYmAppServiceCallback>();
            if (callback != null && !m_Callbacks.Contains(callback))
                m_Callbacks.Add(callback);
        }

        public void Disconnect()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IYmAppServiceCallback>();
            CleanUp(callback);
        }

        /// <summary>
        /// Static so the broadcast helpers can drop a channel that failed. A null or unknown
        /// channel is ignored.
        /// </summary>
        static void CleanUp(IYmAppServiceCallback callback)
        {
            if (callback == null)
                return;

            if (m_Callbacks.Contains(callback))
                m_Callbacks.Remove(callback);
        }

        /// <summary>
        /// Does nothing, so a call that completes only shows that the service answered.
        /// </summary>
        public void Ping()
        {
        }

        public BuddyDataObject GetCurrentUser()
        {
            return _GetCurrentUser();
        }

        /// <summary>
        /// Null when no user is signed in, and also when the transfer object is not a
        /// BuddyDataObject.
        /// </summary>
        static BuddyDataObject _GetCurrentUser()
        {
            if (SessionManager.Current.CurrentUser == null)
                return null;

            return SessionManager.Current.CurrentUser.GetDataObjectForTransfer() as BuddyDataObject;
        }

        /// <summary>
        /// Returns null for an empty uuid, when no user is signed in, or when the uuid is not among
        /// the current user's buddies.
        /// </summary>
        public BuddyDataObject GetBuddy(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
                return null;

            DiabloUser buddy = null;

            if (SessionManager.Current.CurrentUser != null)
                buddy = SessionManager.Current.CurrentUser.Buddies.FindByUUID(uuid);

            if (buddy == null)
                return null;

            return buddy.GetDataObjectForTransfer() as BuddyDataObject;
        }

        public BuddyCollection BuddiesWeCareAbout
        {
            get
            {
                // Created on first access. The handler is attached only here, so it is attached
                // once for the shared collection.
                if (_buddiesWeCareAbout == null)
                {
                    _buddiesWeCareAbout = new BuddyCollection();
                    _buddiesWeCareAbout.BuddyPropertyChanged += new EventHandler<BuddyPropertyChangedEventArgs>(Buddy_PropertyChanged);
                }

                return _buddiesWeCareAbout;
            }
        }

        public void RegisterForBuddyEvents(string uuid)
        {
            // Only adds a buddy that is not already watched, so the same buddy's changes are not
            // sent twice. A uuid that FindBuddy cannot resolve is ignored.
            if (!string.IsNullOrEmpty(uuid) && BuddiesWeCareAbout.FindByUUID(uuid) == null)
            {
                var user = SessionManager.Current.FindBuddy(uuid, true);
                if (user != null)
                    BuddiesWeCareAbout.Add(user);
            }
        }

        /// <summary>
        /// An empty or unwatched uuid leaves the collection unchanged.
        /// </summary>
        public void UnregisterForBuddyEvents(string uuid)
        {
            if (!string.IsNullOrEmpty(uuid))
            {
                var user = BuddiesWeCareAbout.FindByUUID(uuid);
                if (user != null)
                    BuddiesWeCareAbout.Remove(user);
            }
        }

        /// <summary>
        /// Resolves commandName as a public static field, first on YmAppServiceCommands and then on
        /// YmAppCommands, so a name found on both uses the first. The field must hold a
        /// RoutedCommand, and it runs against CommandTarget only when CanExecute allows it.
        /// </summary>
        public void ExecuteCommand(string commandName, object commandParameter)
        {
            if (string.IsNullOrEmpty(commandName))
                return;

            // With no target set, nothing can be routed, so the call returns quietly.
            if (CommandTarget == null)
                return;

            // The Type objects are cached in static fields on first use.
            if (_ymAppServiceCommandsType == null)
            {
                _ymAppServiceCommandsType = typeof(YmAppServiceCommands);
            }

            var commandField = _ymAppServiceCommandsType.GetField(commandName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (commandField == null)
            {
                if (_ymAppCommandsType == null)
                    _ymAppCommandsType = typeof(YmAppCommands);

                commandField = _ymAppCommandsType.GetField(commandName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (commandField == null)
                {
                    // For example, a name that is on neither class is traced here and nothing
                    // runs.
                    Trace.WriteLine(string.Format("CommandName type not found: {0}", commandName));
                    return;
                }
            }

            var command = commandField.GetValue(null) as RoutedCommand;
            if (command == null)
            {
                Trace.WriteLine(string.Format("Unable to create instance of command YmAppServiceCommands.{0}", commandName));
                return;
            }

            if (command.CanExecute(commandParameter, CommandTarget))
                command.Execute(commandParameter, CommandTarget);
        }

        static Type _ymAppServiceCommandsType = null;
        static Type _ymAppCommandsType = null;
        static IInputElement _commandTarget = null;
        /// <summary>
        /// The element that routed commands are raised on. It must be set before ExecuteCommand
        /// will do anything.
        /// </summary>
        public static IInputElement CommandTarget
        {
            get { return _commandTarget; }
            set { _commandTarget = value; }
        }

        /// <summary>
        /// Forwards property changes of watched buddies to all clients.
        /// </summary>
        void Buddy_PropertyChanged(object sender, BuddyPropertyChangedEventArgs e)
        {
            RaiseBuddyPropertyChange(e.Buddy, e.PropertyName);
        }

        static void SessionManager_CurrentUserPropertyChanged(object sender, CurrentUserPropertyChangedEventArgs e)
        {
            RaiseBuddyPropertyChange(e.User, e.PropertyName);
        }

        static void SessionManager_CurrentUserChanged(object sender, MyselfEventArgs e)
        {
            // Sends the new current user to clients, or null once the session has no user.
            SetCurrentUser(_GetCurrentUser());
        }
        
    }

    public partial class YmAppService
    {
        protected static void SetCurrentUser(BuddyDataObject data)
        {
            // Iterates over a copy because CleanUp removes from m_Callbacks. Removing from the
            // list being enumerated by ForEach would throw.
            new List<IYmAppServiceCallback>(m_Callbacks).ForEach(callback =>
            {
                try
                {
                    callback.SetCurrentUser(data);
                }
                catch (CommunicationObjectAbortedException)
                {
                    CleanUp(callback);
                }
                catch (CommunicationObjectFaultedException)
                {
                    CleanUp(callback);
                }
                catch (CommunicationException)
                {
                    CleanUp(callback);
                }
                catch (ObjectDisposedException)
                {
                    CleanUp(callback);
                }
            });
        }

        /// <summary>
        /// Reads the property named propName from the user's transfer object by reflection. A null
        /// user, an empty name or a name the transfer type lacks means nothing is sent.
        /// </summary>
        protected static void RaiseBuddyPropertyChange(DiabloBaseUser user, string propName)
        {
            if (user == null || string.IsNullOrEmpty(propName))
                return;

            var data = user.GetDataObjectForTransfer();
            System.Reflection.PropertyInfo propInfo = data.GetType().GetProperty(propName);
            if (propInfo == null)
                return;

            // The value is read once here, and the same event args go to every client.
            var dataEventArgs = new BuddyPropertyChangedDataEventArgs(user.UniqueUserId, propName, propInfo.GetValue(data, null));

            new List<IYmAppServiceCallback>(m_Callbacks).ForEach(callback =>
            {
                try
                {
                    callback.BuddyPropertyChanged(dataEventArgs);
                }
                catch (System.Runtime.Serialization.InvalidDataContractException)
                {
                    //ignore for now
                }
                catch (CommunicationObjectAbortedException)
                {
                    CleanUp(callback);
                }
                catch (CommunicationObjectFaultedException)
                {
                    CleanUp(callback);
                }
                catch (CommunicationException)
                {
                    CleanUp(callback);
                }
                catch (ObjectDisposedException)
                {
                    CleanUp(callback);
                }
            });
        }
    }
}
