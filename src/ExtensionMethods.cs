/*
 * Invoking an empty delegate synchronously at Render priority lets the dispatcher process queued
 * layout and render work before returning.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WelriDor
{
    public static class ExtensionMethods
    {        
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
        private static Action EmptyDelegate = delegate() { };
    }
}
