using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Dali.DcaApp
{
    /// <summary>
    /// A routed command of a view, bound by name to the view's <c>&lt;Name&gt;_Execute</c> and
    /// <c>&lt;Name&gt;_CanExecute</c> methods.
    /// </summary>
    public class Command : RoutedUICommand
    {
        private Command(string theName, InputGestureCollection theGestures)
            : base(theName, theName, typeof(Command), theGestures)
        {
        }

        public static Command Create(string theName)
        {
            return Create(theName, ModifierKeys.None, Key.None);
        }

        public static Command Create(string theName, ModifierKeys theModifiers, Key theKey)
        {
            InputGestureCollection lGestures = new InputGestureCollection();
            if (theKey != Key.None)
            {
                lGestures.Add(new KeyGesture(theKey, theModifiers));
            }
            return new Command(theName, lGestures);
        }

        /// <summary>
        /// Binds each static Command field of the view to the view's handlers of the same name;
        /// a command without an Execute handler is skipped, one that is bound already too.
        /// </summary>
        public static void RegisterBindings(UIElement theView)
        {
            Type lType = theView.GetType();
            const BindingFlags lInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo lField in lType.GetFields(BindingFlags.Static | BindingFlags.Public).Where(f => f.FieldType == typeof(Command)))
            {
                Command lCommand = (Command)lField.GetValue(null);
                MethodInfo lExecute = lType.GetMethod(lField.Name + "_Execute", lInstance);
                if (lExecute == null || theView.CommandBindings.Cast<CommandBinding>().Any(b => b.Command == lCommand))
                {
                    continue;
                }
                CommandBinding lBinding = new CommandBinding(lCommand,
                    (ExecutedRoutedEventHandler)Delegate.CreateDelegate(typeof(ExecutedRoutedEventHandler), theView, lExecute));
                MethodInfo lCanExecute = lType.GetMethod(lField.Name + "_CanExecute", lInstance);
                if (lCanExecute != null)
                {
                    lBinding.CanExecute += (CanExecuteRoutedEventHandler)Delegate.CreateDelegate(typeof(CanExecuteRoutedEventHandler), theView, lCanExecute);
                }
                theView.CommandBindings.Add(lBinding);
            }
        }
    }
}
