using System.Windows;
using System.Windows.Threading;

namespace UnityFriend;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
