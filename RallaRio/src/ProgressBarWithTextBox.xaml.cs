/*
 * Moves this control's own canvas onto a shared parent canvas at the given top offset, so each row
 * draws there.
 */
using System.Windows;
using System.Windows.Controls;

namespace RallaRio
{
    public partial class ProgressBarWithTextBox : UserControl
    {
        private Canvas parent;
        private double position;

        public ProgressBarWithTextBox(Canvas parent, double position)
        {
            InitializeComponent();

            canvas.Height = 30;
            canvas.Width = 300;

            this.parent = parent;
            // The canvas is detached here before it is added to the other parent.
            base.RemoveLogicalChild(canvas);
            parent.Children.Add(canvas);

            //formatting for inside
            Canvas.SetTop(canvas, position); //first progress bar is at 25
            Canvas.SetLeft(canvas, 0);
            this.position = position;
        }
    }
}
