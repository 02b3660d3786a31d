/*
 * Login screen code-behind. It copies the password box into LoginViewModel, because
 * PasswordBox.Password can't be bound. On load it fades and slides the form in when system
 * animations are on, then focuses the first field that needs input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void PasswordBoxControl_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = PasswordBoxControl.Password;
    }

    // Entrada suave del bloque de marca y formulario (no en Reduced Motion).
    private void LoginView_Loaded(object sender, RoutedEventArgs e)
    {
        // When client-area animation is off, the content appears at once, untouched.
        if (SystemParameters.ClientAreaAnimation)
        {
            var dur = new Duration(TimeSpan.FromMilliseconds(320));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Fades from 0 to 1 and slides up 14 units over 320 ms; the cast requires a
            // TranslateTransform as RenderTransform.
            Contenido.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            ((TranslateTransform)Contenido.RenderTransform).BeginAnimation(
                TranslateTransform.YProperty, new DoubleAnimation(14, 0, dur) { EasingFunction = ease });
        }

        // Foco inicial: correo vacío o ya precargado.
        Dispatcher.BeginInvoke(() =>
        {
            // Deferred to Input priority so focus lands after loading; an empty email field gets
            // focus, otherwise the password box.
            if (string.IsNullOrEmpty(CampoCorreo.Text))
                Keyboard.Focus(CampoCorreo);
            else
                Keyboard.Focus(PasswordBoxControl);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
