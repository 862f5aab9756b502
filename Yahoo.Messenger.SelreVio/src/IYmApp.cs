/*
 * Lets callers look up an application window by its string name.
 */
using System;
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
    public interface IYmApp
    {
        Window FindWindow(String name);
    }
}
