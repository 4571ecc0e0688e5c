using System.Windows;

namespace MultiIconConverter
{
    public partial class App : Application
    {
    }
}
