/*
 * A custom progress bar control that draws its filled bar into an off-screen bitmap whenever the
 * percentage or the size changes. OnPaint then only copies the invalidated part of that bitmap to
 * the screen, so painting never recomputes the bar.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BackupManager
{
    public class ProgressBar : UserControl
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        // class members
        private Bitmap myBitmap;
        /// <summary>
        /// Not clamped to 0–100; draw() scales whatever value is stored.
        /// </summary>
        private int myPercent;

        public ProgressBar()
        {
            InitializeComponent();
            BackColor = Color.White;
            myBitmap = new Bitmap( Width, Height );
            Resize += new EventHandler( onResize );
        }

        public int Percent
        {
            get
            {
                return myPercent;
            }
            set
            {
                // Setting the same value again skips the redraw and repaint.
                if( myPercent != value )
                {
                    myPercent = value;
                    draw();
                }
            }
        }

        protected override void OnPaint( PaintEventArgs e )
        {
            e.Graphics.DrawImage( myBitmap, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel );
        }

        private void onResize( object sender, EventArgs e )
        {
            // The old bitmap is released before it is replaced at the new size.
            myBitmap.Dispose();
            // Math.Max keeps both sides at least 1, since a Bitmap cannot be created with a zero
            // dimension while the control is collapsed.
            myBitmap = new Bitmap( Math.Max( Width, 1 ), Math.Max( Height, 1 ) );
            draw();
        }

        private void draw()
        {
            Graphics gr = Graphics.FromImage( myBitmap );
            gr.Clear( Color.White );
            // Integer math truncates, e.g. a 424-pixel-wide bitmap at 20 percent fills 424*20/100
            // = 84 pixels.
            gr.FillRectangle( Brushes.Blue, 0, 0, myBitmap.Width * myPercent / 100, myBitmap.Height );
            gr.Dispose();
            // Refresh repaints at once, so OnPaint copies the freshly drawn bitmap.
            Refresh();
        }
    }
}
