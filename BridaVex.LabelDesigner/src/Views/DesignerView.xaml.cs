/*
 * Code-behind for the label design surface. It turns keyboard shortcuts and Ctrl+wheel zoom into
 * view-model commands, moves and resizes fields through thumbs with snapping, and draws a
 * rubber-band preview while a new shape is dragged out, handing the final corners to the view
 * model on mouse up. Three fields carry state between handlers: the drawing flag and start point
 * link mouse down, move and up, and the checkpoint flag links a field's mouse down to the drag
 * deltas that follow. Side column widths also follow the workspace width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using BridaVex.LabelDesigner.ViewModels;
using BridaVex.Shared.Models;

namespace BridaVex.LabelDesigner.Views;

public partial class DesignerView : UserControl
{
    /// <summary>
    /// Surface-relative point where the current drawing gesture began; later moves and the final
    /// mouse up measure from it.
    /// </summary>
    private Point _drawStart;
    private bool _drawing;
    /// <summary>
    /// Set on the first delta of a drag so Checkpoint runs once per gesture; it is cleared only in
    /// FieldThumb_MouseDown.
    /// </summary>
    private bool _dragCheckpointTaken;

    public DesignerView()
    {
        InitializeComponent();
        // Lets the control take focus, so the Focus call on load lets PreviewKeyDown receive keys.
        Focusable = true;
        Loaded += DesignerView_Loaded;
    }

    /// <summary>
    /// As an async void handler, the narrow-layout pass waits until the view model's initialization
    /// has completed.
    /// </summary>
    private async void DesignerView_Loaded(object sender, RoutedEventArgs e)
    {
        Focus();
        if (DataContext is DesignerViewModel vm)
            await vm.InitializeAsync();
        ApplyNarrowLayout(ActualWidth);
    }

    private void MainWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyNarrowLayout(e.NewSize.Width);
    }

    /// <summary>
    /// The gap between 1100 and 1200 changes nothing, so widths don't flip back and forth near one
    /// threshold. For example, 1000 sets a star left column to 180, 1150 keeps whatever is set, and
    /// 1300 widens a 180 left column to 260.
    /// </summary>
    private void ApplyNarrowLayout(double width)
    {
        if (LeftCol == null || RightCol == null) return;

        if (width < 1100)
        {
            // A star width's Value is a weight rather than pixels, so IsStar is checked separately
            // to catch it.
            if (LeftCol.Width.Value > 200 || LeftCol.Width.IsStar)
                LeftCol.Width = new GridLength(180);
            if (RightCol.Width.Value > 220 || RightCol.Width.IsStar)
                RightCol.Width = new GridLength(200);
        }
        else if (width >= 1200)
        {
            if (LeftCol.Width.Value < 220)
                LeftCol.Width = new GridLength(260);
            if (RightCol.Width.Value < 240)
                RightCol.Width = new GridLength(280);
        }
    }

    private DesignerViewModel? Vm => DataContext as DesignerViewModel;

    private void FieldThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Ignores senders that aren't thumbs bound to a design field, and does nothing while no
        // designer view model is attached.
        if (sender is not Thumb thumb || thumb.DataContext is not DesignFieldViewModel field || Vm == null) return;
        // Checkpoint runs before the field is first changed and is not called again on later
        // deltas until the flag is reset.
        if (!_dragCheckpointTaken)
        {
            Vm.Checkpoint();
            _dragCheckpointTaken = true;
        }
        // Each delta is added to the current position and the sum is snapped, so movement follows
        // the view model's Snap rule.
        field.X = Vm.Snap(field.X + e.HorizontalChange);
        field.Y = Vm.Snap(field.Y + e.VerticalChange);
    }

    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Thumb thumb || thumb.DataContext is not DesignFieldViewModel field || Vm == null) return;
        if (!_dragCheckpointTaken)
        {
            Vm.Checkpoint();
            _dragCheckpointTaken = true;
        }
        // Sizes never fall below 8. A width of 10 dragged by -5 snaps from 5 and is then raised to
        // 8.
        field.Width = Math.Max(8, Vm.Snap(field.Width + e.HorizontalChange));
        field.Height = Math.Max(8, Vm.Snap(field.Height + e.VerticalChange));
    }

    private void FieldThumb_MouseDown(object sender, RoutedEventArgs e)
    {
        // Clears the flag so the next drag takes a fresh checkpoint, then makes the pressed field
        // the selection.
        _dragCheckpointTaken = false;
        if (sender is Thumb thumb && thumb.DataContext is DesignFieldViewModel f && Vm != null)
            Vm.SelectedField = f;
    }

    /// <summary>
    /// As a preview (tunnelling) handler it sees keys before child controls do. Ctrl+Z and Ctrl+Y
    /// are handled only when their command can execute, while Ctrl+S and Ctrl+O execute without
    /// that check.
    /// </summary>
    private void DesignerView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm == null) return;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // ESC -> seçim aracına dön
        if (e.Key == Key.Escape)
        {
            Vm.ActiveTool = DesignerDrawTool.Select;
            // A shape being dragged out is dropped, so mouse up commits nothing.
            _drawing = false;
            // Releases the capture taken at draw start, so the surface stops receiving all mouse
            // input.
            DesignSurface.ReleaseMouseCapture();
            DesignSurface.Cursor = Cursors.Arrow;
            HideRubber();
            Vm.Status = "Seçim aracı";
            e.Handled = true;
            return;
        }

        // Delete is consumed only when a field is selected, removal is allowed and no text box
        // has the key; otherwise it passes through to focused controls.
        if (e.Key == Key.Delete && e.OriginalSource is not TextBoxBase && Vm.SelectedField != null && Vm.RemoveFieldCommand.CanExecute(null))
        {
            Vm.RemoveFieldCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.Z && Vm.UndoCommand.CanExecute(null))
        {
            Vm.UndoCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.Y && Vm.RedoCommand.CanExecute(null))
        {
            Vm.RedoCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.S)
        {
            Vm.SaveCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.O)
        {
            Vm.OpenDesignCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void CanvasScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Vm == null || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            return;
        // Each wheel notch changes zoom by 0.1 within 0.4 to 3.0, so 2.95 plus a step gives 3.0.
        Vm.Zoom = e.Delta > 0 ? Math.Min(3.0, Vm.Zoom + 0.1) : Math.Max(0.4, Vm.Zoom - 0.1);
        e.Handled = true;
    }

    private void DesignSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only draw mode starts a gesture here; otherwise the press is left for selection and
        // thumbs.
        if (Vm == null || !Vm.IsDrawMode)
            return;

        _drawing = true;
        _drawStart = e.GetPosition(DesignSurface);
        // Capture keeps move and up events coming even when the pointer leaves the surface.
        DesignSurface.CaptureMouse();
        DesignSurface.Cursor = Cursors.Cross;
        // Shows a zero-size preview at the press point right away.
        UpdateRubber(_drawStart, _drawStart);
        e.Handled = true;
    }

    private void DesignSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_drawing || Vm == null)
            return;
        UpdateRubber(_drawStart, e.GetPosition(DesignSurface));
    }

    private void DesignSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_drawing || Vm == null)
            return;

        var end = e.GetPosition(DesignSurface);
        _drawing = false;
        DesignSurface.ReleaseMouseCapture();
        DesignSurface.Cursor = Cursors.Arrow;
        HideRubber();

        // Passes the raw start and end corners unordered. A null result means the view model made
        // no field, and the status line reports it.
        var field = Vm.CommitDrawnShape(_drawStart.X, _drawStart.Y, end.X, end.Y);
        if (field == null)
            Vm.Status = "Çok küçük — tekrar deneyin";
        e.Handled = true;
    }

    /// <summary>
    /// A line keeps its endpoints as given. Other shapes are normalized to a top-left corner and a
    /// positive size, so a=(50,40) and b=(20,10) give x=20, y=10, w=30, h=30. The rectangle is the
    /// fallback for any tool other than Line or Ellipse.
    /// </summary>
    private void UpdateRubber(Point a, Point b)
    {
        if (Vm == null) return;
        // Hides all three shapes first, so only the one for the active tool stays visible.
        HideRubber();

        if (Vm.ActiveTool == DesignerDrawTool.Line)
        {
            RubberLine.Visibility = Visibility.Visible;
            RubberLine.X1 = a.X;
            RubberLine.Y1 = a.Y;
            RubberLine.X2 = b.X;
            RubberLine.Y2 = b.Y;
            return;
        }

        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var w = Math.Abs(b.X - a.X);
        var h = Math.Abs(b.Y - a.Y);

        if (Vm.ActiveTool == DesignerDrawTool.Ellipse)
        {
            RubberEllipse.Visibility = Visibility.Visible;
            Canvas.SetLeft(RubberEllipse, x);
            Canvas.SetTop(RubberEllipse, y);
            RubberEllipse.Width = w;
            RubberEllipse.Height = h;
            return;
        }

        RubberRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(RubberRect, x);
        Canvas.SetTop(RubberRect, y);
        RubberRect.Width = w;
        RubberRect.Height = h;
    }

    private void HideRubber()
    {
        RubberRect.Visibility = Visibility.Collapsed;
        RubberEllipse.Visibility = Visibility.Collapsed;
        RubberLine.Visibility = Visibility.Collapsed;
    }
}
