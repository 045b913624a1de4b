/*
 * A horizontal strip control showing one thumbnail per frame of a FrameManager, followed by a plus
 * slot after the last frame, with the selected slot centred. Assigning FrameManager builds the
 * thumbnails through the indexer, then subscribes to insert and remove events to keep _frameList
 * in step with the frames. OnPaint and OnMouseClick both use GetFramePositions, so a click maps to
 * the slot drawn under it. Setting Frame repaints and raises FrameChange.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace pixflip
{
	public class FrameSelector : UserControl
	{
		/// <summary>
		/// Selected slot, from 0 to _frameList.Count, where _frameList.Count is the plus slot.
		/// </summary>
		int _frame;
		List<Image> _frameList;
		private FrameManager _frameManager;
		
		public event EventHandler FrameChange;
		
		public FrameSelector()
		{
			InitializeComponent();
			_frame = 0;
			_frameList = new List<Image>();
		}
		
		public int Frame {
			get { return _frame; }
			set {
				// Unchanged or out-of-range values are ignored and raise no event.
				if(value != _frame && value >= 0 && value <= _frameList.Count)
				{
					_frame = value;
					this.Invalidate();
					// Paints at once, before FrameChange handlers run.
					this.Update();
					if(FrameChange != null)
						FrameChange(this, new EventArgs());
				}				
			}
		}
		
		public FrameManager FrameManager {
			get { return _frameManager; }
			set {
				if(value != null)
				{
					_frameManager = value;
					// Resets the selection without raising FrameChange.
					_frame = 0;
					_frameList.Clear();
					for(int i = 0; i < _frameManager.Count; i++)
					{
						var image = _frameManager[i];
						_frameList.Add(GetThumbnail(image));
						// The indexer returns an image owned by the caller, so it is disposed once
						// the thumbnail is drawn.
						image.Dispose();
					}
					_frameManager.OnInsert += _frameManager_OnInsert;
					_frameManager.OnRemove += _frameManager_OnRemove;
					this.Invalidate();
				}
			}
		}
		
		/// <summary>
		/// Pictures fit width Height - 8, unless that makes them taller than Height - 20, and then
		/// they fit height Height - 20. At Height 125, a 640x480 picture gives 117x87, a 480x640
		/// picture gives 78x105 and a square one 105x105.
		/// </summary>
		Image GetThumbnail(Image image) {
			// Uses Height at creation time; OnResize only repaints, so existing thumbnails keep
			// their size.
			int width = this.Height - 8;
			int height = image.Height * width / image.Width;
			if(height > this.Height - 20)
			{
				height = this.Height - 20;
				width = image.Width * height / image.Height;
			}
			var bitmap = new Bitmap(width, height);
			var graphics = Graphics.FromImage(bitmap);
			graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
			graphics.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
			graphics.Dispose();
			return bitmap;
		}
	
		void _frameManager_OnInsert (int index)
		{
			// Raised after the manager has stored the frame, so this index reads the new frame.
			var image = _frameManager[index];
			var frame = GetThumbnail(image);
			image.Dispose();
			if(index < _frameList.Count)
				_frameList.Insert(index, frame);
			else
				_frameList.Add(frame);
			this.Invalidate();
		}
		
		void _frameManager_OnRemove (int index)
		{
			_frameList.RemoveAt(index);
			this.Invalidate();
		}
		
		/// <summary>
		/// Returns slot boundaries. The count is rounded to an even number, at least 2, so the
		/// selected slot sits in the middle. At 528x125 there are 4 boundaries (77, 202, 327, 452)
		/// around 5 slots.
		/// </summary>
		int[] GetFramePositions()
		{
			int[] positions = new int[Math.Max(1, (int)Math.Round((double)this.Width / (this.Height * 2))) * 2];
			// Centres positions.Length + 1 slots, each Height wide; at 528x125, (5 * 125 - 528) /
			// 2 = 48 and 125 - 48 = 77.
			int position = this.Height - ((positions.Length + 1) * this.Height - this.Width) / 2;
			for(int i = 0; i < positions.Length; i++)
			{
				positions[i] = position;
				position += this.Height;
			}
			return positions;
		}

		#region Drawing overrides
		
		protected override void OnPaint (PaintEventArgs e)
		{
			var graphics = e.Graphics;
			var image = new Bitmap(this.ClientRectangle.Width, this.ClientRectangle.Height, graphics);
			var tempGraphics = Graphics.FromImage(image);
			
			tempGraphics.FillRectangle(Brushes.DarkSlateGray, this.ClientRectangle);
			
			int[] positions = GetFramePositions();
			
			// Covers positions.Length / 2 slots on each side of _frame and stops after the plus
			// slot; p counts slots from the left edge even while negative i values are skipped.
			for(int i = _frame - positions.Length / 2, p = 0; i <= _frame + positions.Length / 2 && i <= _frameList.Count; i++, p++)
			{
				if(i < 0)
					continue;
				
				// Slot p starts at the boundary before it, and slot 0 starts one Height left of
				// the first boundary: 77 - 125 = -48, partly off screen.
				var position = p == 0 ? positions[p] - Height: positions[p - 1];
				
				if(i == _frame)
				{
					// Draw selection indicators
					tempGraphics.DrawLine(Pens.LightGray, position, 0, position, this.ClientRectangle.Height);
					tempGraphics.DrawLine(Pens.LightGray, position + Height, 0, position + Height, this.ClientRectangle.Height);
				}
				
				if(i < _frameList.Count)
				{
					// Draw frame
					var x = position + (Height - _frameList[i].Width) / 2;
					// The thumbnail's bottom sits 16 pixels above the strip's bottom, leaving room
					// for the number.
					var y = Height - 16 - _frameList[i].Height;
					tempGraphics.DrawImageUnscaled(_frameList[i], x, y);
					var font = new Font("Arial", 8f);
					var text = (i + 1).ToString();
					x = position + (Height - (int)tempGraphics.MeasureString(text, font).Width) / 2;
					tempGraphics.DrawString(text, font, Brushes.White, x, this.ClientRectangle.Height - 12);
					font.Dispose();
				}
				else
				{
					// Draw plus symbol
					tempGraphics.FillRectangle(Brushes.LightSeaGreen, position + this.Height / 5, this.Height * 2 / 5, this.Height * 3 / 5, this.Height / 5);
					tempGraphics.FillRectangle(Brushes.LightSeaGreen, position + this.Height * 2 / 5, this.Height / 5, this.Height / 5, this.Height * 3 / 5);
				}
			}

			tempGraphics.Dispose();
			// Drawing off screen, then copying in one call, together with the empty
			// OnPaintBackground, avoids flicker.
			graphics.DrawImageUnscaled(image, 0, 0);
			image.Dispose();
		}
		
		protected override void OnPaintBackground (PaintEventArgs e)
		{
			// empty so we don't get flickering
		}

		#endregion
		
		#region Mouse overrides
		
		protected override void OnMouseClick (MouseEventArgs e)
		{
			var positions = GetFramePositions();
			// Starts at the leftmost slot and moves one slot right for each boundary the click is
			// past; with _frame 3 and a click at x 210, 1 passes 77 and 202, giving 3.
			var frame = _frame - positions.Length / 2;
			foreach(var pos in positions)
			{
				if(e.X < pos) break;
				frame++;
			}
			// Clamps clicks on slots before the first frame or after the plus slot to those ends.
			if(frame < 0)
				frame = 0;
			else if(frame > _frameList.Count)
				frame = _frameList.Count;
			this.Frame = frame;
		}
		
		#endregion
		
		#region Event overrides
		
		protected override void OnResize (EventArgs e)
		{
			// Slot count and boundaries depend on the size, so the strip is repainted.
			this.Invalidate();
			base.OnResize (e);
		}
		
		#endregion
		
		#region Visual Studio generated code

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// FrameSelector
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.DimGray;
			this.Name = "FrameSelector";
			this.Size = new System.Drawing.Size(528, 125);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
