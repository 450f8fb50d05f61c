// Stands in for Windows Forms' System.Windows.Forms.MessageBox when Update is built off Windows: the message goes to the console.
namespace System.Windows.Forms
{
    public enum DialogResult { None, OK }

    public static class MessageBox
    {
        public static DialogResult Show(string Text)
        {
            Console.WriteLine(Text);
            return DialogResult.OK;
        }
    }
}
