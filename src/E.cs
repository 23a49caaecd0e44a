namespace E
{
	using System;
	using System.Drawing;

	/// <summary>
	/// The art is hidden in the original resources: each image is a blank placeholder.
	/// </summary>
	public class ImageLoader : IDisposable
	{
		public Bitmap Load(int index)
		{
			Bitmap image = new Bitmap(32, 32);
			using(Graphics graphics = Graphics.FromImage(image))
			{
				graphics.Clear(Color.Silver);
			}
			return image;
		}
		public void Dispose()
		{
		}
	}
}
