/*
 * A rounded, bordered chip that shows one keyword next to a clickable "X" (remove) or "+" (add)
 * glyph. A click on the glyph either raises AddButtonClicked, or raises Disposing with the keyword
 * label as sender and then disposes the chip. While the mouse is over the glyph, a 100 ms timer
 * polls the Shift key and swaps the glyph's colour and tooltip to show the Shift variant. A
 * Shift-click also raises ShiftClickPerformed before doing the same action as a plain click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MibeTec.App.Win.Classes;

namespace MibeTec.App.Win.components {
	public sealed class KeywordLabel:FlowLayoutPanel {
		private readonly Label _keywordLabel;
		private readonly Label _keywordButton;
		private readonly System.Windows.Forms.Timer _shiftKeyTimer;
		private readonly ToolTip _toolTip;
		private System.ComponentModel.IContainer components;

		public event EventHandler? Disposing;
		public event EventHandler? AddButtonClicked;
		public event EventHandler? ShiftClickPerformed;

		public bool IsAddButton { get; set; }
		public Color DefaultForeColor { get; set; } = Color.Red;
		public Color ShiftPressedForeColor { get; set; } = Color.DarkGreen;
		public Color AddButtonForeColor { get; set; } = Color.CadetBlue;
		public string DefaultToolTipText { get; set; } = "Remove Keywords";
		public string ShiftPressedToolTipText { get; set; } = "Remove from all images";

		public KeywordLabel ( bool inIsAddButton, bool inShowButton = true ) {
			this.IsAddButton = inIsAddButton;
			this.InitializeComponent();
			this.BorderStyle = BorderStyle.None;
			this.AutoSize = true;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.Padding = new Padding(5);
			this.Margin = new Padding(5);
			this._shiftKeyTimer = new System.Windows.Forms.Timer {
				Interval = 100
			};
			this._shiftKeyTimer.Tick += this.ShiftKeyTimer_Tick;
			this._keywordLabel = new Label {
				Font = new Font("Arial", 12, FontStyle.Regular),
				AutoSize = true,
				TextAlign = ContentAlignment.MiddleCenter,
				Padding = new Padding(0, 3, 0, 0)
			};
			this.Controls.Add(this._keywordLabel);
			var buttonText = "X";
			if ( this.IsAddButton ) {
				buttonText = "+";
			}
			this._keywordButton = new Label {
				Text = buttonText,
				AutoSize = true,
				Cursor = Cursors.Hand,
				Font = new Font("Arial", 14, FontStyle.Bold),
				BackColor = Color.Transparent,
				TextAlign = ContentAlignment.MiddleCenter,
			};
			// Each padding value is half the gap between the glyph's height and a label's
			// preferred height, with integer division. For example, a height of 23 and a preferred
			// height of 17 give 3. The result goes negative if the preferred height is larger.
			this._keywordButton.Padding = new Padding(2, this.CalculateVerticalPadding(this._keywordButton), 2,
				this.CalculateVerticalPadding(this._keywordLabel));
			this._keywordButton.Click += this.button_Click;
			this._keywordButton.MouseEnter += this.button_MouseEnter;
			this._keywordButton.MouseLeave += this.button_MouseLeave;
			// The colour and tooltip properties are read here with their initial values. Changes
			// made after construction only show once MouseLeave or a timer tick reapplies them.
			this._keywordButton.ForeColor = this.IsAddButton ? this.AddButtonForeColor : this.DefaultForeColor;
			this._toolTip = new ToolTip();
			var defaultToolTipText = this.IsAddButton ? "Add Keyword" : this.DefaultToolTipText;
			this._toolTip.SetToolTip(this._keywordButton, defaultToolTipText);
			// When inShowButton is false the glyph is built and wired but never added, so no click
			// can reach it.
			if ( inShowButton ) {
				this.Controls.Add(this._keywordButton);
			}
		}

		private int CalculateVerticalPadding ( Label label ) {
			var labelHeight = label.PreferredHeight;
			return (this._keywordButton.Height - labelHeight) / 2;
		}

		protected override void OnPaint ( PaintEventArgs e ) {
			base.OnPaint(e);
			var g = e.Graphics;
			using ( var backBrush = new SolidBrush(this.BackColor) )
			using ( var path = RoundedRect(new Rectangle(0, 0, this.Width - 1, this.Height - 1), 10) ) {
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.FillPath(backBrush, path);
				using ( var borderPen = new Pen(Color.Black, 1) ) {
					g.DrawPath(borderPen, path);
				}
			}
		}

		/// <summary>
		/// Radius is used as the arc's bounding-box size, so a value of 10 gives corners with a
		/// 5-pixel curve.
		/// </summary>
		private static GraphicsPath RoundedRect ( Rectangle bounds, int radius ) {
			var path = new GraphicsPath();
			path.AddArc(bounds.X, bounds.Y, radius, radius, 180, 90);
			path.AddArc(bounds.X + bounds.Width - radius, bounds.Y, radius, radius, 270, 90);
			path.AddArc(bounds.X + bounds.Width - radius, bounds.Y + bounds.Height - radius, radius, radius, 0, 90);
			path.AddArc(bounds.X, bounds.Y + bounds.Height - radius, radius, radius, 90, 90);
			path.CloseAllFigures();
			return path;
		}

		private void button_MouseEnter ( object? sender, EventArgs e ) {
			// Polling runs only while the pointer is over the glyph, so Shift state is tracked
			// without key events.
			this._shiftKeyTimer.Start();
		}

		private void button_MouseLeave ( object? sender, EventArgs e ) {
			this._shiftKeyTimer.Stop();
			this._keywordButton.ForeColor = this.IsAddButton ? this.AddButtonForeColor : this.DefaultForeColor;
			this._toolTip.SetToolTip(this._keywordButton, this.IsAddButton ? "Add Keyword" : this.DefaultToolTipText);
		}

		private void ShiftKeyTimer_Tick ( object? sender, EventArgs e ) {
			// The bitwise test counts Shift held together with other modifiers. button_Click uses
			// equality instead, so a Ctrl+Shift click takes the plain-click path.
			var isShiftPressed = (ModifierKeys & Keys.Shift) == Keys.Shift;
			this._keywordButton.ForeColor =
				isShiftPressed ? this.ShiftPressedForeColor :
				this.IsAddButton ? this.AddButtonForeColor : this.DefaultForeColor;
			var toolTipText =
				isShiftPressed ? this.ShiftPressedToolTipText :
				this.IsAddButton ? "Add Keyword" : this.DefaultToolTipText;
			this._toolTip.SetToolTip(this._keywordButton, toolTipText);
		}

		private void button_Click ( object? sender, EventArgs e ) {
			if ( ModifierKeys == Keys.Shift ) {
				// The sender is the inner keyword label, not the chip.
				this.ShiftClickPerformed?.Invoke(this._keywordLabel, EventArgs.Empty);
				if ( this.IsAddButton ) {
					this.AddButtonClicked?.Invoke(this, EventArgs.Empty);
				} else {
					// Controls[0] is the keyword label because the constructor adds it first. The
					// event fires before Dispose, so handlers can still read its Text.
					this.Disposing?.Invoke(this.Controls[0], EventArgs.Empty);
					this.Dispose();
				}
			} else {
				if ( this.IsAddButton ) {
					this.AddButtonClicked?.Invoke(this, EventArgs.Empty);
				} else {
					this.Disposing?.Invoke(this.Controls[0], EventArgs.Empty);
					this.Dispose();
				}
			}
		}

		public override string Text {
			get {
				return this._keywordLabel.Text;
			}
			set {
				this._keywordLabel.Text = value;
				// The glyph is hidden only for the AllReadyProcessedTag text, and any other value
				// shows it again.
				if ( value == Globals.AllReadyProcessedTag ) {
					this._keywordButton.Visible = false;
				} else {
					this._keywordButton.Visible = true;
				}
			}
		}

		/// <summary>
		/// Unlike Text, this setter leaves the glyph's visibility unchanged.
		/// </summary>
		public string KeywordText {
			set {
				this._keywordLabel.Text = value;
			}
		}

		protected override void Dispose ( bool disposing ) {
			if ( disposing && (this.components != null) ) {
				this.components.Dispose();
			}
			// The timer and tooltip are not in components, so they are disposed here explicitly.
			if ( disposing ) {
				this._shiftKeyTimer.Dispose();
				this._toolTip.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent () {
			this.SuspendLayout();

			this.ResumeLayout(false);
		}
	}
}
