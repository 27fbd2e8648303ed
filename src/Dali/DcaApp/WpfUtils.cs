using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using WpfColorPicker;

namespace Dali.DcaApp
{
    /// <summary>
    /// Helpers for the visual tree, the data grids, the colour dialog and number boxes.
    /// </summary>
    public static class WpfUtils
    {
        /// <summary>
        /// The element itself or its nearest ancestor of type T, null when there is none.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject theElement) where T : DependencyObject
        {
            while (theElement != null && !(theElement is T))
            {
                theElement = (theElement is Visual || theElement is Visual3D)
                    ? VisualTreeHelper.GetParent(theElement)
                    : LogicalTreeHelper.GetParent(theElement);
            }
            return theElement as T;
        }

        /// <summary>
        /// The first descendant of type T, depth first, null when there is none.
        /// </summary>
        public static T GetFirstVisualChild<T>(DependencyObject theParent) where T : DependencyObject
        {
            if (theParent != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(theParent); i++)
                {
                    DependencyObject lChild = VisualTreeHelper.GetChild(theParent, i);
                    T lFound = (lChild as T) ?? GetFirstVisualChild<T>(lChild);
                    if (lFound != null)
                    {
                        return lFound;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Index of the row under the position that <paramref name="theGetPosition"/> gives relative
        /// to a row, -1 when there is none.
        /// </summary>
        public static int GetDataGridRowIndex(DataGrid theGrid, Func<IInputElement, Point> theGetPosition)
        {
            for (int i = 0; i < theGrid.Items.Count; i++)
            {
                DataGridRow lRow = theGrid.ItemContainerGenerator.ContainerFromIndex(i) as DataGridRow;
                if (lRow != null && VisualTreeHelper.GetDescendantBounds(lRow).Contains(theGetPosition(lRow)))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Number of the current row, counted from 1; 0 when there is none.
        /// </summary>
        public static int GetDataGridRowIndex(DataGrid theGrid)
        {
            return theGrid.Items.IndexOf(theGrid.CurrentItem) + 1;
        }

        /// <summary>
        /// Starts editing a cell with the first click.
        /// </summary>
        public static void DataCell1ClickEdit(DataGrid theGrid, DataGridCell theCell, MouseButtonEventArgs theArgs)
        {
            if (theCell != null && !theCell.IsEditing && !theCell.IsReadOnly)
            {
                if (!theCell.IsFocused)
                {
                    theCell.Focus();
                }
                DataGridRow lRow = FindAncestor<DataGridRow>(theCell);
                if (lRow != null && !lRow.IsSelected)
                {
                    lRow.IsSelected = true;
                }
                theGrid.BeginEdit(theArgs);
            }
        }

        /// <summary>
        /// Lets the user choose the colour of the item in the colour dialog.
        /// </summary>
        public static void ExecuteColorDialog(FrameworkElement theOwner, IColorControl theItem)
        {
            SelectColorDialog lDialog = new SelectColorDialog();
            lDialog.Owner = Window.GetWindow(theOwner);
            lDialog.ColorValue = theItem.ColorValue;
            if (lDialog.ShowDialog() == true)
            {
                theItem.ColorValue = lDialog.ColorValue;
            }
        }

        /// <summary>
        /// The WPF colour of an ETS colour parameter value (a System.Drawing.Color).
        /// </summary>
        public static Color FromGdiColor(object theValue)
        {
            System.Drawing.Color lColor = (System.Drawing.Color)theValue;
            return Color.FromArgb(lColor.A, lColor.R, lColor.G, lColor.B);
        }

        /// <summary>
        /// True when the box holds a whole number from <paramref name="theMinValue"/> to
        /// <paramref name="theMaxValue"/>.
        /// </summary>
        public static bool ValidateTextBoxInt(TextBox theBox, int theMinValue, int theMaxValue)
        {
            int lValue;
            return int.TryParse(theBox.Text, out lValue) && lValue >= theMinValue && lValue <= theMaxValue;
        }
    }
}
