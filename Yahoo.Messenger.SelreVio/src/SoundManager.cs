/*
 * Keeps a process-wide registry of Sound objects looked up by Id and plays them through WPF media
 * clocks. Add replaces any entry with the same Id, and FindById returns the first entry whose Id
 * matches exactly. PlaySound plays a registered sound only when the global sound preference and
 * the sound's own flag are both on. Each playing sound has one MediaClock in
 * CurrentlyPlayingSounds, keyed by Id, so replaying an Id stops the earlier playback first. When a
 * clock reaches Stopped, its entry is removed and its player closed. Neither static collection is
 * locked.
 */
namespace Yahoo.Messenger.SelreVio
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;

    using Yahoo.Messenger.SelreVio.Preferences;

    public static class SoundManager
    {
        #region Fields

        /// <summary>
        /// Created lazily by the Sounds property; all methods here reach it through that property.
        /// </summary>
        private static ObservableCollection<Sound> _sounds;

        /// <summary>
        /// At most one clock per sound Id; an entry lives from PlaySound until its clock stops.
        /// </summary>
        private static Dictionary<string, MediaClock> _currentlyPlayingSounds;

        #endregion

        #region Private Properties

        private static ObservableCollection<Sound> Sounds
        {
            get
            {
                if( _sounds == null )
                {
                    _sounds = new ObservableCollection<Sound>();
                }

                return _sounds;
            }
        }

        #endregion

        #region Public Methods

        public static void Clear()
        {
            Sounds.Clear();
        }

        /// <summary>
        /// A null argument throws ArgumentException. Adding id "ring" twice leaves a single entry,
        /// the newer one, at the end of the collection.
        /// </summary>
        public static void Add( Sound s )
        {
            if( s == null )
            {
                throw new ArgumentException( "Sound cannot be null" );
            }

            // remove the sound if it is in the collection
            Sound current = FindById( s.Id );
            if( current != null )
            {
                Sounds.Remove( current );
            }

            // add in the new one
            Sounds.Add( s );
        }

        /// <summary>
        /// An unknown id is a no-op. Removing a sound does not stop a clock that is already playing
        /// it.
        /// </summary>
        public static void Remove( string id )
        {
            Sound s = FindById( id );
            if( s != null )
            {
                Sounds.Remove( s );
            }
        }

        private static Dictionary<string, MediaClock> CurrentlyPlayingSounds
        {
            get
            {
                if( _currentlyPlayingSounds == null )
                {
                    _currentlyPlayingSounds = new Dictionary<string, MediaClock>();
                }

                return _currentlyPlayingSounds;
            }
        }

        /// <summary>
        /// Runs on every state change of the clock, but acts only on Stopped.
        /// </summary>
        private static void Clock_CurrentStateInvalidated( object sender, EventArgs e )
        {
            MediaClock clock = sender as MediaClock;
            if( clock == null || clock.CurrentState != ClockState.Stopped )
                return;

            // the sound has ended. remove its MediaClock from the collection

            foreach( KeyValuePair<string, MediaClock> kvp in CurrentlyPlayingSounds )
            {
                // The match is by clock reference, not by key, so a stale clock that stops after
                // the same Id was replayed does not remove the newer clock.
                if( kvp.Value == clock )
                {
                    CurrentlyPlayingSounds.Remove( kvp.Key );
                    // Breaking right after Remove matters: continuing to enumerate a dictionary
                    // after changing it throws.
                    break;
                }
            }
        }

        /// <summary>
        /// A linear, case-sensitive search; a null id matches a sound whose Id is null.
        /// </summary>
        public static Sound FindById( string id )
        {
            foreach( Sound s in Sounds )
            {
                if( s.Id == id )
                {
                    return s;
                }
            }

            return null;
        }

        public static void PlaySound( string id )
        {
            // The global preference is checked first; when it is off, nothing is looked up and any
            // playing clock keeps running.
            if( SoundPrefs.Instance.SoundsEnabled )
            {
                Sound s = FindById( id );
                if( s != null && s.IsEnabled )
                {
                    // if there is a currently playing sound with that id, kill it

                    if( CurrentlyPlayingSounds.ContainsKey( s.Id ) )
                    {
                        // Stops the earlier clock before its entry is dropped, so two plays of one
                        // Id never overlap.
                        CurrentlyPlayingSounds[ s.Id ].Controller.Stop();
                        CurrentlyPlayingSounds.Remove( s.Id );
                    }

                    // RelativeOrAbsolute accepts either form of Filename; a malformed string
                    // throws UriFormatException out of PlaySound.
                    Uri soundLocation = new Uri( s.Filename, System.UriKind.RelativeOrAbsolute );

                    MediaTimeline mt = new MediaTimeline( soundLocation );
                    // FillBehavior.Stop sends the clock to Stopped at the end of the media. That
                    // state is the signal both handlers below wait for; a holding fill would never
                    // trigger them.
                    mt.FillBehavior = FillBehavior.Stop;

                    MediaClock mc = mt.CreateClock();
                    // add it to the collection
                    CurrentlyPlayingSounds[ s.Id ] = mc;

                    // A new player for each play. The anonymous handler below captures it, which
                    // keeps it referenced until the clock stops.
                    MediaPlayer player = new MediaPlayer();
                    player.Clock = mc;

                    // register for state invalidation
                    mc.CurrentStateInvalidated += new EventHandler( Clock_CurrentStateInvalidated );
                    // once the sound has ended or been stopped, release the player's media
                    mc.CurrentStateInvalidated += delegate
                    {
                        if( mc.CurrentState == ClockState.Stopped )
                        {
                            player.Clock = null;
                            player.Close();
                        }
                    };

                    // and off we go
                    mc.Controller.Begin();
                }
            }
        }

        #endregion
    }
}
