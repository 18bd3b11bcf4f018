/*
 * Stand-in for Blend's System.Windows.Interactivity: behaviours, trigger actions and the event
 * trigger that runs its actions when a named event of its element is raised.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace System.Windows.Interactivity
{
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = (T)dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }

    public abstract class TriggerAction : DependencyObject
    {
        protected abstract void Invoke(object parameter);

        internal void CallInvoke(object parameter)
        {
            Invoke(parameter);
        }
    }

    /// <summary>
    /// Empty, unlike Blend's, which adds Target, TargetObject and TargetName.
    /// </summary>
    public abstract class TargetedTriggerAction<T> : TriggerAction where T : class
    {
    }

    /// <summary>
    /// Unlike Blend's, this trigger never attaches its actions, so they have no AssociatedObject.
    /// </summary>
    public class EventTrigger : DependencyObject
    {
        public EventTrigger(string eventName)
        {
            EventName = eventName;
        }

        public string EventName { get; }

        public List<TriggerAction> Actions { get; } = new List<TriggerAction>();

        public void Attach(DependencyObject dependencyObject)
        {
            EventInfo eventInfo = dependencyObject.GetType().GetEvent(EventName);
            eventInfo.AddEventHandler(dependencyObject, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, nameof(OnEvent)));
        }

        private void OnEvent(object sender, EventArgs e)
        {
            foreach (TriggerAction action in Actions)
                action.CallInvoke(e);
        }
    }
}
