namespace Snapy;

internal static class Program
{
    /// <summary>
    /// Opens each picture in its own window, in one process, so marks copied in one window can be
    /// pasted into another. Ends when the last window closes.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Snapy picture.png [more.png ...]");
            return 1;
        }
        List<Bitmap> pictures = [];
        foreach (var file in args)
        {
            try
            {
                // A copy, so the file is not kept locked and can be saved over.
                using var img = Image.FromFile(file);
                pictures.Add(new Bitmap(img));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Snapy: cannot open {file}: {e.Message}");
                return 1;
            }
        }
        Application.EnableVisualStyles();
        int open = pictures.Count;
        for (int i = 0; i < pictures.Count; i++)
        {
            var editor = new Editor(args[i], pictures[i]);
            editor.FormClosed += (_, _) => { if (--open == 0) Application.ExitThread(); };
            editor.Show();
        }
        Application.Run();
        return 0;
    }
}
