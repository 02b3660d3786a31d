using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Auth;
using PelriVik.Core.Offline;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;
using PelriVik.Windows.App.Views;
using SupaParaExcepciones = Supabase.Gotrue.Exceptions.GotrueException;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Pantalla de inicio de sesión con email y contraseña (Supabase Auth).</summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly AuthService _auth;
    private readonly UsuarioRepository _usuarios;
    private readonly MonitorConexion? _monitor;

    public LoginViewModel(AuthService auth, UsuarioRepository usuarios, MonitorConexion? monitor = null)
    {
        _auth = auth;
        _usuarios = usuarios;
        _monitor = monitor;
    }

    [ObservableProperty] private string email = string.Empty;
    [ObservableProperty] private string password = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Se dispara cuando el login fue exitoso.</summary>
    public event EventHandler? LoginSucceeded;

    /// <summary>Texto del botón; "Conectando…" mientras hay una solicitud en curso.</summary>
    public string BotonTexto => IsBusy ? "Conectando..." : "Iniciar sesión";

    /// <summary>Interruptor maestro de la pantalla: bloqueado mientras hay un inicio de sesión en curso.</summary>
    public bool PuedeInteractuar => !IsBusy;

    /// <summary>
    /// BotonTexto and PuedeInteractuar are computed from IsBusy, so bound controls need their
    /// change raised here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(BotonTexto));
        OnPropertyChanged(nameof(PuedeInteractuar));
    }

    /// <summary>Texto que muestra a cuál negocio (servidor) conecta esta PC.</summary>
    public string ConexionTexto => ArranqueLC.ConexionActual?.Descripcion ?? string.Empty;

    /// <summary>Indica si esta PC es la servidor, donde se puede recuperar la contraseña.</summary>
    public bool EsPcServidor => ArranqueLC.ConexionActual?.EsServidor ?? false;

    [RelayCommand]
    private void OlvideContrasena()
    {
        var conexion = ArranqueLC.ConexionActual;
        // Re-checked here because recovery is only offered on the server PC, even if the command
        // is invoked some other way.
        if (conexion is null || !conexion.EsServidor) return;
        var correo = RecuperarAccesoWindow.Mostrar(System.Windows.Application.Current.MainWindow, conexion.Url);
        // A null result means the recovery window was closed without a confirmed email, so the
        // form is left as it was.
        if (correo is null) return;
        Email = correo;
        ErrorMessage = null;
    }

    [RelayCommand]
    private async Task IniciarSesionAsync()
    {
        // Stops a second sign-in from starting while one is still pending, for example from Enter
        // and a click together.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Ingresa usuario y contraseña.";
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // Only the email is trimmed. The password is sent exactly as typed, so spaces in it
            // still count.
            await _auth.SignInWithEmailAsync(Email.Trim(), Password);

            // El email debe corresponder a un usuario del propio negocio (PelriVik LC)
            // en la tabla `usuarios`. Si no, se cierra la sesión que Supabase acaba de
            // abrir y se avisa que la cuenta no pertenece a este negocio.
            Core.Models.Usuario? usuario = null;
            // Any exception here leaves usuario null. That includes a network failure during the
            // lookup, which then shows the "not of this business" message instead of the network
            // one.
            try { usuario = await _usuarios.ObtenerActualAsync(); }
            catch { /* si no existe la tabla/fila, cuenta como no autorizado */ }

            if (usuario is null)
            {
                // Closes the session that the sign-in just opened, so a person outside the
                // business is not left authenticated.
                await _auth.SignOutAsync();
                ErrorMessage = "Esta cuenta no pertenece a ningún usuario del negocio.";
                return;
            }

            // Raised only after both the password and the user's row in the business were
            // confirmed.
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex))
        {
            // No hay conexión o el servidor no responde. Como no se pudo verificar la
            // contraseña, no se entra a una cuenta que no pudimos confirmar.
            _monitor?.ReportarFalloDeRed();
            // The exception filter sends network errors here before the general catch can map them
            // to a credential message.
            ErrorMessage =
                "No se pudo conectar con el servidor del negocio. Revisa que la PC servidor " +
                "esté encendida con PelriVik LC abierto y que estén en la misma red.";
        }
        catch (Exception ex)
        {
            // Traduce los motivos comunes de Supabase a un mensaje en español claro.
            var motivo = ex is SupaParaExcepciones gex
                ? $"{gex.Reason} {gex.Content} {gex.Message} {gex.StatusCode}"
                : ex.Message ?? string.Empty;
            // The first matching text wins, so the licence checks come before the credential
            // check. The "429" test matches anywhere in the combined text, including the status
            // code appended above.
            ErrorMessage =
                motivo.Contains("licencia_prueba", StringComparison.OrdinalIgnoreCase) ? "Durante la prueba gratis de PelriVik LC solo puede entrar el propietario." :
                motivo.Contains("licencia_limite", StringComparison.OrdinalIgnoreCase) ? "Este usuario no entra en la licencia del negocio (límite de usuarios). Pide al propietario que agregue usuarios a su licencia." :
                motivo.Contains("invalid_credentials", StringComparison.OrdinalIgnoreCase) || motivo.Contains("Invalid login", StringComparison.OrdinalIgnoreCase) ? "Usuario o contraseña incorrectos." :
                motivo.Contains("user_banned", StringComparison.OrdinalIgnoreCase) || motivo.Contains("desactivado", StringComparison.OrdinalIgnoreCase) ? "Este usuario está desactivado. Pide al propietario que lo active." :
                motivo.Contains("rate limit", StringComparison.OrdinalIgnoreCase) || motivo.Contains("429", StringComparison.Ordinal) ? "Demasiados intentos. Espera unos minutos y vuelve a intentarlo." :
                "No se pudo iniciar sesión. Revisa tu usuario y contraseña e inténtalo de nuevo.";
        }
        finally
        {
            // Runs on every path, including the early return after sign-out, so the screen never
            // stays locked.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CambiarConexion()
    {
        var res = System.Windows.MessageBox.Show(
            "¿Cambiar la conexión? PelriVik LC se reiniciará para elegir el servidor.",
            "PelriVik LC", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (res != System.Windows.MessageBoxResult.Yes) return;
        // Restarts the app, so nothing after this call is expected to run on this screen.
        ArranqueLC.CambiarConexionYReiniciar();
    }
}
