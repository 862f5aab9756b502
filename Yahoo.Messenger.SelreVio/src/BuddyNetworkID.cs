/*
 * Lists the networks a buddy can be on, with Invalid meaning none.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace Yahoo.Messenger.SelreVio
{
    public enum BuddyNetworkID { yahoo, msn, Invalid }
}
