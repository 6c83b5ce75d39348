using Microsoft.UI.Xaml.Controls;
using Postern.Core.Commands;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
}
