/*
 * Wraps a caller-supplied function that turns one incoming key event into the sequence of events
 * to act on. It also adds helpers that copy a key event with a different action or event time. A
 * strategy is built only through Create, which returns it as the interface.
 */
using System;
using System.Collections.Generic;

using Android.Views;

namespace Alnotor.Barcoding
{
    public interface IHasKeyboardProcessingStrategy
    {
        IEnumerable<KeyEvent> GetActualEvents(KeyEvent e);
    }

    public class KeyboardProcessingStrategy : IHasKeyboardProcessingStrategy
    {
        readonly Func<KeyEvent, IEnumerable<KeyEvent>> process;

        KeyboardProcessingStrategy(Func<KeyEvent, IEnumerable<KeyEvent>> process)
        {
            this.process = process;
        }

        public static IHasKeyboardProcessingStrategy Create(Func<KeyEvent, IEnumerable<KeyEvent>> process)
        {
            return new KeyboardProcessingStrategy(process);
        }

        public IEnumerable<KeyEvent> GetActualEvents(KeyEvent e)
        {
            return process(e);
        }
    }

    public static class KeyEventExtensions
    {
        public static KeyEvent WithKeyAction(this KeyEvent e, KeyEventActions action)
        {
            // Builds a new event from down time, event time, action, key code and repeat count
            // only, so any other field of the source event starts at the constructor's default.
            return new KeyEvent(e.DownTime, e.EventTime, action, e.KeyCode, e.RepeatCount);
        }

        public static KeyEvent WithEventTime(this KeyEvent e, long eventTime)
        {
            return new KeyEvent(e.DownTime, eventTime, e.Action, e.KeyCode, e.RepeatCount);
        }
    }
}
