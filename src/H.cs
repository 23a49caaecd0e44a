namespace H
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class ToolbarHost : Form
	{
		public static ToolBar Toolbar;
		public ToolbarHost()
		{
			ToolbarHost.Toolbar = new ToolBar();
			ToolbarHost.Toolbar.ImageList = new ImageList();
			// The toolbar art is hidden in the original resources: blank placeholders.
			for(int index = 0; index < 3; index++)
			{
				ToolbarHost.Toolbar.ImageList.Images.Add(new Bitmap(16, 16));
			}
			ToolBarButton deal = new ToolBarButton("Deal");
			deal.ImageIndex = 0;
			ToolBarButton separator = new ToolBarButton();
			separator.Style = ToolBarButtonStyle.Separator;
			ToolBarButton undo = new ToolBarButton("Undo");
			undo.ImageIndex = 2;
			ToolbarHost.Toolbar.Buttons.AddRange(new ToolBarButton[]{deal, separator, undo});
			ToolbarHost.Toolbar.Dock = DockStyle.Top;
			global::Solitaire.GameForm game = new global::Solitaire.GameForm(new global::D.GameSettings[]{new global::D.GameSettings()}, 0, typeof(ToolbarHost).Module);
			// The game comes first, so that closing disposes it while the toolbar is still whole.
			this.Controls.Add(game);
			this.Controls.Add(ToolbarHost.Toolbar);
			game.Top = ToolbarHost.Toolbar.Height;
			this.ClientSize = new Size(game.Width, game.Bottom);
		}
		[STAThread]
		public static void Main()
		{
			Application.Run(new ToolbarHost());
		}
	}
}
