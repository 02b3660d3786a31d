using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views
{
    /// <summary>
    /// El código de la vista del chat: el teclado y el desplazamiento al final. La lógica del envío
    /// vive en el ChatViewModel.
    /// </summary>
    public partial class ChatView : UserControl
    {
        public ChatView()
        {
            InitializeComponent();

            // Swapping view models moves the scroll subscription, so an old ChatViewModel never
            // keeps scrolling this view and the new one is not subscribed twice.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is ChatViewModel anterior)
                {
                    anterior.DesplazarAlFinal -= AlDesplazar;
                }
                if (e.NewValue is ChatViewModel vm)
                {
                    vm.DesplazarAlFinal += AlDesplazar;
                }
            };
            // Scrolls on each load because the messages may already be there before the view
            // shows.
            Loaded += (_, _) =>
            {
                (DataContext as ChatViewModel)?.AlMostrarse();
                AlDesplazar(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Background priority runs after layout, so ScrollToEnd sees the height of the messages
        /// just added.
        /// </summary>
        private void AlDesplazar(object? sender, EventArgs e)
        {
            // Tras el layout, al borde inferior.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => Desplazador.ScrollToEnd()));
        }

        private void CajaTexto_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sin Mayús envía; con Mayús inserta el salto de línea.
            if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                return;
            }
            // The Enter key is always swallowed, even when nothing can be sent, so a plain Enter
            // never adds a line break.
            e.Handled = true;
            if (DataContext is ChatViewModel vm && vm.EnviarCommand.CanExecute(null))
            {
                vm.EnviarCommand.Execute(null);
            }
        }
    }
}
