/*
 * A WPF user control that offers slots for toolbar, header, footer and editor content, plus a meal
 * source and the template used for each meal. It also publishes three read-only size values for
 * meal cards. Only this class can write them, and it switches them between two presets each time
 * the control is resized. Callers set the content properties; the size values are outputs they can
 * read or bind to but not assign.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalriVel.UI.Controls
{
    public partial class SchedulingEditorLayout : UserControl
    {
        /// <summary>
        /// The content slots are typed object with no metadata, so they accept any element or data,
        /// default to null and run no change callback.
        /// </summary>
        public static readonly DependencyProperty ToolbarContentProperty =
            DependencyProperty.Register(
                nameof(ToolbarContent),
                typeof(object),
                typeof(SchedulingEditorLayout));

        public static readonly DependencyProperty HeaderContentProperty =
            DependencyProperty.Register(
                nameof(HeaderContent),
                typeof(object),
                typeof(SchedulingEditorLayout));

        public static readonly DependencyProperty FooterContentProperty =
            DependencyProperty.Register(
                nameof(FooterContent),
                typeof(object),
                typeof(SchedulingEditorLayout));

        public static readonly DependencyProperty EditorContentProperty =
            DependencyProperty.Register(
                nameof(EditorContent),
                typeof(object),
                typeof(SchedulingEditorLayout));

        /// <summary>
        /// Meals is also typed object rather than a collection type, so nothing checks what is
        /// assigned to it.
        /// </summary>
        public static readonly DependencyProperty MealsProperty =
            DependencyProperty.Register(
                nameof(Meals),
                typeof(object),
                typeof(SchedulingEditorLayout));

        public static readonly DependencyProperty MealTemplateProperty =
            DependencyProperty.Register(
                nameof(MealTemplate),
                typeof(DataTemplate),
                typeof(SchedulingEditorLayout));

        /// <summary>
        /// The key stays private so only this class can write the width, while
        /// MealCardWidthProperty is handed out for reading and binding. The default of 280 matches
        /// the wide preset in OnSizeChanged, so the value is already right before the first resize.
        /// </summary>
        private static readonly DependencyPropertyKey MealCardWidthPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(MealCardWidth),
                typeof(double),
                typeof(SchedulingEditorLayout),
                new PropertyMetadata(280.0d));

        public static readonly DependencyProperty MealCardWidthProperty =
            MealCardWidthPropertyKey.DependencyProperty;

        /// <summary>
        /// The default of 650 equals the wide preset chosen in OnSizeChanged.
        /// </summary>
        private static readonly DependencyPropertyKey MealCardMinimumHeightPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(MealCardMinimumHeight),
                typeof(double),
                typeof(SchedulingEditorLayout),
                new PropertyMetadata(650.0d));

        public static readonly DependencyProperty MealCardMinimumHeightProperty =
            MealCardMinimumHeightPropertyKey.DependencyProperty;

        /// <summary>
        /// The default of 400 equals the wide preset chosen in OnSizeChanged.
        /// </summary>
        private static readonly DependencyPropertyKey MealContentMinimumHeightPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(MealContentMinimumHeight),
                typeof(double),
                typeof(SchedulingEditorLayout),
                new PropertyMetadata(400.0d));

        public static readonly DependencyProperty MealContentMinimumHeightProperty =
            MealContentMinimumHeightPropertyKey.DependencyProperty;

        public object ToolbarContent
        {
            get => GetValue(ToolbarContentProperty);
            set => SetValue(ToolbarContentProperty, value);
        }

        public object HeaderContent
        {
            get => GetValue(HeaderContentProperty);
            set => SetValue(HeaderContentProperty, value);
        }

        public object FooterContent
        {
            get => GetValue(FooterContentProperty);
            set => SetValue(FooterContentProperty, value);
        }

        public object EditorContent
        {
            get => GetValue(EditorContentProperty);
            set => SetValue(EditorContentProperty, value);
        }

        public object Meals
        {
            get => GetValue(MealsProperty);
            set => SetValue(MealsProperty, value);
        }

        public DataTemplate MealTemplate
        {
            get => (DataTemplate)GetValue(MealTemplateProperty);
            set => SetValue(MealTemplateProperty, value);
        }

        public double MealCardWidth
        {
            get => (double)GetValue(MealCardWidthProperty);
            // The write goes through the private key, because SetValue on a read-only property's
            // public identifier throws.
            private set => SetValue(MealCardWidthPropertyKey, value);
        }

        public double MealCardMinimumHeight
        {
            get => (double)GetValue(MealCardMinimumHeightProperty);
            private set => SetValue(MealCardMinimumHeightPropertyKey, value);
        }

        public double MealContentMinimumHeight
        {
            get => (double)GetValue(MealContentMinimumHeightProperty);
            private set => SetValue(MealContentMinimumHeightPropertyKey, value);
        }

        public SchedulingEditorLayout()
        {
            InitializeComponent();
            // Subscribing here ties the size presets to this control's own rendered size, not the
            // window's.
            SizeChanged += OnSizeChanged;
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The compact preset needs both limits met, inclusive. For example, 1600x1000 stays
            // wide because the height exceeds 920, while 1700x920 turns compact.
            var isShortViewport = e.NewSize.Width <= 1700 && e.NewSize.Height <= 920;

            // All three values are reassigned on every size change, so the presets flip back and
            // forth as the control crosses the limits.
            MealCardWidth = isShortViewport ? 200.0d : 280.0d;
            MealCardMinimumHeight = isShortViewport ? 520.0d : 650.0d;
            MealContentMinimumHeight = isShortViewport ? 280.0d : 400.0d;
        }
    }
}
