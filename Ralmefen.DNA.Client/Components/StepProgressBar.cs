/*
 * Draws a segmented progress bar and rebuilds its whole row of BoxViews whenever any of its four
 * bindable properties changes. One private Grid is set as Content once, in the constructor. The
 * static Redraw callback empties and refills that grid, so the segments match the latest
 * StepCount, CurrentStep and both colours together.
 */
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Components
{
    /// <summary>
    /// A row of StepCount segments; the first CurrentStep of them take SelectedBackgroundColor,
    /// the rest DefaultBackgroundColor.
    /// </summary>
    public class StepProgressBar : ContentView
    {
        public static readonly BindableProperty CurrentStepProperty =
            BindableProperty.Create(nameof(CurrentStep), typeof(int), typeof(StepProgressBar), 0, propertyChanged: Redraw);

        public static readonly BindableProperty StepCountProperty =
            BindableProperty.Create(nameof(StepCount), typeof(int), typeof(StepProgressBar), 0, propertyChanged: Redraw);

        public static readonly BindableProperty DefaultBackgroundColorProperty =
            BindableProperty.Create(nameof(DefaultBackgroundColor), typeof(Color), typeof(StepProgressBar), Color.Gray, propertyChanged: Redraw);

        public static readonly BindableProperty SelectedBackgroundColorProperty =
            BindableProperty.Create(nameof(SelectedBackgroundColor), typeof(Color), typeof(StepProgressBar), Color.Red, propertyChanged: Redraw);

        /// <summary>
        /// Redraw clears both its children and its column definitions before adding new ones, so
        /// segments never pile up across changes.
        /// </summary>
        private readonly Grid _steps = new Grid { ColumnSpacing = 4 };

        public StepProgressBar()
        {
            Content = _steps;
        }

        public int CurrentStep
        {
            get => (int)GetValue(CurrentStepProperty);
            set => SetValue(CurrentStepProperty, value);
        }

        public int StepCount
        {
            get => (int)GetValue(StepCountProperty);
            set => SetValue(StepCountProperty, value);
        }

        public Color DefaultBackgroundColor
        {
            get => (Color)GetValue(DefaultBackgroundColorProperty);
            set => SetValue(DefaultBackgroundColorProperty, value);
        }

        public Color SelectedBackgroundColor
        {
            get => (Color)GetValue(SelectedBackgroundColorProperty);
            set => SetValue(SelectedBackgroundColorProperty, value);
        }

        private static void Redraw(BindableObject bindable, object oldValue, object newValue)
        {
            var bar = (StepProgressBar)bindable;
            bar._steps.Children.Clear();
            bar._steps.ColumnDefinitions.Clear();
            // A StepCount of zero or less leaves the grid empty. A CurrentStep above StepCount
            // colours every segment, and zero or negative colours none; e.g. StepCount 4 with
            // CurrentStep 2 gives two SelectedBackgroundColor segments, then two
            // DefaultBackgroundColor ones.
            for (var i = 0; i < bar.StepCount; i++)
            {
                // Star width splits the bar's width evenly across the segments, less the 4-unit
                // column spacing between them.
                bar._steps.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                var step = new BoxView { Color = i < bar.CurrentStep ? bar.SelectedBackgroundColor : bar.DefaultBackgroundColor };
                Grid.SetColumn(step, i);
                bar._steps.Children.Add(step);
            }
        }
    }
}
