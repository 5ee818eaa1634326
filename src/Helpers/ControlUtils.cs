using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Elwig.Helpers {
    public static class ControlUtils {

        /// <summary>
        /// What RenewItemsSource selects: the previous selection again (None, No, SelectedElement),
        /// else the first item (First); Clear selects nothing.
        /// </summary>
        public enum RenewSourceDefault {
            None, No, SelectedElement, First, Clear,
        }

        /// <summary>
        /// The primary key values of an entity ([PrimaryKey] attribute); other items are their own key.
        /// </summary>
        public static object?[] GetPk(object? item) {
            if (item == null || item is NullItem) return [null];
            var attr = item.GetType().GetCustomAttribute<PrimaryKeyAttribute>();
            return attr == null ? [item] : attr.PropertyNames.Select(n => item.GetType().GetProperty(n)!.GetValue(item)).ToArray();
        }

        private static bool HasPk(object? item, object?[]? pk) {
            return GetPk(item).SequenceEqual(pk == null || pk.Length == 0 ? [null] : pk);
        }

        public static object? GetItemFromSourceWithPk(IEnumerable? source, params object?[] pk) {
            return source?.Cast<object?>().FirstOrDefault(i => HasPk(i, pk));
        }

        public static T? GetItemFromSource<T>(IEnumerable<T>? source, T? item) {
            if (item == null) return default;
            var pk = GetPk(item);
            return source == null ? default : source.FirstOrDefault(i => HasPk(i, pk));
        }

        private static IList? MultiSelection(Selector c) {
            return c is ListBox lb ? (lb.SelectionMode == SelectionMode.Single ? null : lb.SelectedItems) :
                c is DataGrid ? null : c.GetType().GetProperty("SelectedItems")?.GetValue(c) as IList;
        }

        /// <summary>
        /// Replaces the items and selects the previously selected ones again, compared by primary key
        /// (the objects are new after a context renewal). The handler is detached meanwhile and called
        /// once afterwards if the selection changed. keepSort keeps the sorting of the view.
        /// </summary>
        public static void RenewItemsSource(this Selector c, IEnumerable? items, SelectionChangedEventHandler? handler = null,
            RenewSourceDefault def = RenewSourceDefault.None, bool keepSort = true) {
            var multi = MultiSelection(c);
            var oldItems = (multi?.Cast<object?>() ?? [c.SelectedItem]).Where(i => i != null).ToList();
            var oldPks = oldItems.Select(GetPk).ToList();
            var sort = keepSort ? c.Items.SortDescriptions.ToList() : [];
            var dirs = (c as DataGrid)?.Columns.Select(col => col.SortDirection).ToList();
            if (handler != null) c.SelectionChanged -= handler;

            c.ItemsSource = items;
            if (keepSort) {
                foreach (var s in sort) c.Items.SortDescriptions.Add(s);
                if (c is DataGrid dg && dirs != null) for (int i = 0; i < dirs.Count && i < dg.Columns.Count; i++) dg.Columns[i].SortDirection = dirs[i];
            }
            var newItems = def == RenewSourceDefault.Clear ? [] : c.Items.Cast<object?>().Where(i => oldPks.Any(pk => HasPk(i, pk))).ToList();
            if (newItems.Count == 0 && def == RenewSourceDefault.First && c.Items.Count > 0) newItems.Add(c.Items[0]);
            if (multi != null) {
                multi.Clear();
                foreach (var i in newItems) multi.Add(i);
            } else {
                c.SelectedItem = newItems.FirstOrDefault();
            }

            if (handler != null) {
                c.SelectionChanged += handler;
                if (!oldItems.Select(GetPk).SequenceEqual(newItems.Select(GetPk), new PkComparer()))
                    handler(c, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, oldItems, newItems));
            }
        }

        private class PkComparer : IEqualityComparer<object?[]> {
            public bool Equals(object?[]? a, object?[]? b) => a!.SequenceEqual(b!);
            public int GetHashCode(object?[] pk) => pk.Length;
        }

        /// <summary>
        /// Selects the item with the given primary key; a null key selects the NullItem, if any.
        /// </summary>
        public static void SelectItemWithPk(this Selector c, params object?[] pk) {
            c.SelectedItem = GetItemFromSourceWithPk(c.ItemsSource ?? c.Items, pk);
        }

        public static void SelectItem(this Selector c, object? item) {
            c.SelectItemWithPk(GetPk(item));
        }

        /// <summary>
        /// The handler runs 500 ms after the last keystroke instead of on every one.
        /// </summary>
        public static void InitializeDelayTimer(TextBox tb, Action<object, TextChangedEventArgs> handler) {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            TextChangedEventArgs? last = null;
            timer.Tick += (_, _) => {
                timer.Stop();
                handler(tb, last!);
            };
            tb.TextChanged += (_, evt) => {
                last = evt;
                timer.Stop();
                timer.Start();
            };
        }

        // No constraint to a WPF type: that would be loaded with ControlUtils, also in tests.
        public static IEnumerable<T> FindAllChildren<T>(DependencyObject obj) {
            foreach (var child in LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>()) {
                if (child is T t) yield return t;
                foreach (var c in FindAllChildren<T>(child)) yield return c;
            }
        }

        // No static brush fields: the lookups above must run without WPF (in tests).
        public static void SetInputChanged(this Control input) {
            input.BorderBrush = Brushes.Orange;
        }

        public static void SetInputInvalid(this Control input) {
            input.BorderBrush = Brushes.Red;
        }

        public static void ClearInputState(this Control input) {
            input.ClearValue(Control.BorderBrushProperty);
        }
    }
}
