/*
 * A spinner whose decimal Value is shown in a text block and stepped by one with the up and down
 * repeat buttons. Every change to Value, however it is made, refreshes the text and then raises
 * the bubbling ValueChanged routed event with the old and new values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Yahoo.Messenger.Skins
{
	public partial class NumericUpDown : UserControl
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value",
			typeof(decimal),
			typeof(NumericUpDown),
			new FrameworkPropertyMetadata(1m, new PropertyChangedCallback(OnValueChanged)));

		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged",
			RoutingStrategy.Bubble,
			typeof(RoutedPropertyChangedEventHandler<decimal>),
			typeof(NumericUpDown));

		private const decimal MinValue = 1, MaxValue = 60;

		public NumericUpDown()
		{
			InitializeComponent();
			// The changed callback does not run for the default of 1, so the text is filled here,
			// after InitializeComponent has created valueText.
			UpdateTextBlock();
		}

		public decimal Value
		{
			get { return (decimal)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			NumericUpDown target = (NumericUpDown)obj;
			target.UpdateTextBlock(); 
			target.OnValueChanged(new RoutedPropertyChangedEventArgs<decimal>((decimal)args.OldValue, (decimal)args.NewValue, ValueChangedEvent));
		}

		public event RoutedPropertyChangedEventHandler<decimal> ValueChanged
		{
			add { AddHandler(ValueChangedEvent, value); }
			remove { RemoveHandler(ValueChangedEvent, value); }
		}

		protected virtual void OnValueChanged(RoutedPropertyChangedEventArgs<decimal> args)
		{
			RaiseEvent(args); 
		}

		/// <summary>
		/// The 1–60 limits are checked only by the two button handlers; at 60 an up click does
		/// nothing, and at 1 a down click does nothing.
		/// </summary>
		private void upButton_Click(object sender, EventArgs e)
		{
			if (Value < MaxValue) Value++;
		}

		private void downButton_Click(object sender, EventArgs e)
		{
			if (Value > MinValue) Value--;
		}

		private void UpdateTextBlock()
		{
			valueText.Text = Value.ToString();
		}
	}
}
