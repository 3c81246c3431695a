/*
 * Gives models change notification on two channels: PropertyChanged for bindings, and
 * ObjectChanged, which marks a change to saved state and passes up from child items. Set stores a
 * new value and, through RaisePropertyChanged, raises ObjectChanged before PropertyChanged unless
 * the property is a root one or carries XmlIgnore. UpdateListEvents acts as a collection-change
 * handler: it subscribes this object's RaiseObjectChanged to each added item's ObjectChanged, so a
 * change deep in a child reaches this object's listeners with the child as sender. It keeps a list
 * of wired items per collection so that a reset can unwire them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;

namespace ReSI.Models
{
    public class NotifyModel : INotifyPropertyChanged
    {
        public delegate void ObjectChangedEventHandler(object sender, EventArgs args);

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with the object where the change began as sender; args are null when the change
        /// came from a collection.
        /// </summary>
        public event ObjectChangedEventHandler ObjectChanged;

        /// <summary>
        /// A property of a root or view object (root) is not part of the saved config and raises
        /// no ObjectChanged.
        /// </summary>
        public bool Set<T>(
            ref T field,
            T value,
            bool log = true,
            [CallerMemberName] string propertyName = "",
            bool root = false)
        {
            // Equal values leave the field untouched and raise nothing, so setting the same value
            // again never marks the object changed.
            if (EqualityComparer<T>.Default.Equals(
                field,
                value))
            {
                return false;
            }

            // The old value is kept only for the log line.
            T oldValue = field;
            field = value;

            // Do not raise ObjectChanged if attribute is XmlIgnore
            var raiseObjectChanged = !root && GetType().
                GetProperty(propertyName).
                GetCustomAttributes(false).
                All(a => !(a is XmlIgnoreAttribute));

            // The property is looked up by reflection on the runtime type under the caller's name;
            // a property carrying XmlIgnore raises only PropertyChanged.
            RaisePropertyChanged(propertyName, raiseObjectChanged, oldValue, value, log);
            return true;
        }

        [Localizable(false)]
        public void RaisePropertyChanged(
            string propertyName,
            bool objectchanged = true,
            object oldvalue = null,
            object newvalue = null,
            bool log = true)
        {
            var handler = PropertyChanged;

            // ObjectChanged is raised before the PropertyChanged subscriber check, so it fires
            // even when nothing listens to PropertyChanged.
            if (objectchanged)
            {
                RaiseObjectChanged(
                    this,
                    propertyName,
                    new EventArgs());
            }

            if (handler == null)
            {
                return;
            }

            if (log)
            {
                Logging.Debug($"PropertyChanged: {propertyName} ({GetType()} | {GetHashCode()} | {objectchanged}) {oldvalue ?? "NULL"} => {newvalue ?? "NULL"}");
            }
            handler(
                this,
                new PropertyChangedEventArgs(propertyName));
        }

        [Localizable(false)]
        public void RaiseObjectChanged(
            object sender,
            EventArgs args)
        {
            var handler = ObjectChanged;

            if (handler == null)
            {
                return;
            }

            Logging.Debug("ObjectChanged by {0}: {1}", sender.GetType(), GetType());
            // The sender is passed on unchanged, so a parent wired to a child reports the child as
            // the source of the change.
            handler(
                sender,
                args);
        }

        [Localizable(false)]
        public void RaiseObjectChanged(
            object sender,
            string propertyName,
            EventArgs args)
        {
            var handler = ObjectChanged;

            if (handler == null)
            {
                return;
            }

            // Unlike the other overload, this one logs the property name instead of the sender
            // type.
            Logging.Debug("ObjectChanged by {0}: {1}", propertyName, GetType());
            handler(
                sender,
                args);
        }

        /// <summary>
        /// The items wired per observed collection, since a reset lists none of the items it took.
        /// </summary>
        private readonly Dictionary<object, List<object>> _wiredItems = new Dictionary<object, List<object>>();

        [Localizable(false)]
        public void UpdateListEvents<T>(
            object sender,
            NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (T item in e.NewItems)
                    {
                        // Items without an ObjectChanged event are skipped and not tracked.
                        EventInfo evt = item.GetType().GetEvent("ObjectChanged");
                        if (evt == null) continue;

                        // Removing first leaves at most one handler per item, because a delegate
                        // with the same target and method matches. An item added twice is listed
                        // twice but wired once.
                        evt.RemoveEventHandler(
                            item,
                            new ObjectChangedEventHandler(RaiseObjectChanged));
                        evt.AddEventHandler(
                            item,
                            new ObjectChangedEventHandler(RaiseObjectChanged));
                        if (!_wiredItems.ContainsKey(sender)) _wiredItems[sender] = new List<object>();
                        _wiredItems[sender].Add(item);
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (T item in e.OldItems)
                    {
                        EventInfo evt = item.GetType().GetEvent("ObjectChanged");
                        if (evt == null) continue;

                        evt.RemoveEventHandler(
                            item,
                            new ObjectChangedEventHandler(RaiseObjectChanged));
                        // List.Remove drops a single entry, which matches one Add of the same
                        // item.
                        if (_wiredItems.TryGetValue(sender, out var held)) held.Remove(item);
                    }
                    break;
                // Replaced items are unwired as removed ones and their successors wired as added
                // ones; a reset unwires the wired items the collection no longer holds.
                case NotifyCollectionChangedAction.Replace:
                    UpdateListEvents<T>(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, e.OldItems));
                    UpdateListEvents<T>(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e.NewItems));
                    // Returning here avoids a third ObjectChanged, since each nested call raises
                    // its own; a replace therefore raises two.
                    return;
                case NotifyCollectionChangedAction.Reset:
                    // The collection in sender is enumerated to find tracked items it no longer
                    // holds. After a Clear it is empty, so every tracked item lands in left and is
                    // unwired.
                    var left = _wiredItems.TryGetValue(sender, out var wired) ? wired.Except(((System.Collections.IEnumerable)sender).Cast<object>()).ToList() : new List<object>();
                    UpdateListEvents<T>(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, left));
                    return;
                // Move neither wires nor unwires items.
                default:
                    Logging.Debug("Unhandled Action: " + e.Action);
                    break;
            }

            // Add, Remove and unhandled actions end here with null args, raising ObjectChanged
            // once for the collection event.
            RaiseObjectChanged(
                    sender,
                    null);
        }

        public string GetPropertiesString()
        {
            var properties = GetType().GetProperties();
            var sb = new StringBuilder();

            foreach (PropertyInfo p in properties)
            {
                // Each public property becomes a "Name => value" line, and a null value prints as
                // nothing after the arrow.
                sb.AppendLine($"{p.Name} => {GetType().GetProperty(p.Name).GetValue(this, null)}");
            }

            return sb.ToString();
        }
    }
}
