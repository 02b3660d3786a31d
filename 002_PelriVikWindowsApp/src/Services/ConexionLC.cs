using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// A qué equipo se conecta esta copia de PelriVik LC. En un negocio hay una sola
/// caja donde vive la información —el equipo con el que se entró la primera
/// vez— y los demás nada más se conectan: así no hay datos repartidos entre
/// computadoras ni duplicados al querer sincronizar.
/// </summary>
public sealed class ConexionLC
{
	public const string ModoServidor = "Servidor";
	public const string ModoCliente = "Cliente";

	/// <summary>Indica si este equipo es el que sirve la tienda.</summary>
	public bool EsServidor => Modo == ModoServidor;

	public string Modo { get; set; } = ModoServidor;

	/// <summary>
	/// Con qué IP se alcanza el equipo que guarda la información. Cuando es el
	/// propio, se ocupa 127.0.0.1: así funciona sin red y solo.
	/// </summary>
	public string Ip { get; set; } = "127.0.0.1";

	public int Puerto { get; set; } = PelriVik.LC.Servidor.ServidorLC.PuertoPorDefecto;

	/// <summary>
	/// The server always reaches itself through loopback whatever Ip holds; a client trims Ip so a
	/// pasted address with spaces still builds a valid URL.
	/// </summary>
	public string Url => $"http://{(EsServidor ? "127.0.0.1" : Ip.Trim())}:{Puerto}";

	public string Descripcion => EsServidor
		? $"Este equipo es el servidor (puerto {Puerto})"
		: $"Servidor {Ip}:{Puerto}";

	/// <summary>
	/// This file lives in roaming AppData, apart from the server data in local AppData, so the
	/// choice of mode is stored separately from the store itself.
	/// </summary>
	private static string Archivo => Path.Combine(
		System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ValvaNix", "conexion.json");

	/// <summary>
	/// La carpeta donde el servidor guarda la tienda: en el equipo mismo, fuera
	/// del programa para que las actualizaciones no la toquen.
	/// </summary>
	public static string CarpetaServidor => Path.Combine(
		System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ValvaNix", "servidor");

	public static ConexionLC? Cargar()
	{
		try
		{
			// A missing or unreadable file and bad JSON all give null, which callers can treat as
			// "not configured yet".
			return File.Exists(Archivo)
				? JsonSerializer.Deserialize<ConexionLC>(File.ReadAllText(Archivo)) : null;
		}
		catch { return null; }
	}

	public void Guardar()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Archivo)!);
		File.WriteAllText(Archivo, JsonSerializer.Serialize(this));
	}

	public static void Olvidar()
	{
		// Deleting a file that is already gone or locked is ignored, so forgetting the connection
		// never throws.
		try { File.Delete(Archivo); } catch { }
	}

	/// <summary>
	/// Lo que responde un equipo PelriVik LC al consultarlo: si ya está
	/// configurado y el nombre del negocio.
	/// </summary>
	public sealed record Estado(bool Configurado, string? Negocio);

	public static async Task<Estado?> ConsultarAsync(string url, System.TimeSpan? espera = null)
	{
		try
		{
			// Without a timeout, a wrong IP would hang the check for HttpClient's default of 100
			// seconds; 5 seconds is the default here.
			using var http = new HttpClient { Timeout = espera ?? System.TimeSpan.FromSeconds(5) };
			var json = JsonNode.Parse(await http.GetStringAsync(url.TrimEnd('/') + "/lc/v1/estado")) as JsonObject;
			// Any reply not tagged "PelriVik LC", such as another program on the same port or a
			// non-object body, counts as no server.
			if (json?["app"]?.ToString() != "PelriVik LC") return null;
			// A missing "configurado" is read as false, so a partial reply is treated as a store
			// that is not set up yet.
			return new Estado(json["configurado"]?.GetValue<bool>() ?? false, json["negocio"]?.ToString());
		}
		catch { return null; }
	}

	/// <summary>
	/// Las direcciones con las que otra computadora puede alcanzar a esta en la
	/// misma red: la de cada tarjeta activa, pero no la de loopback (esa solo sirve
	/// desde uno mismo) ni las automáticas de quien no tenga red.
	/// </summary>
	public static List<string> IpsLocales()
	{
		var lista = new List<string>();
		try
		{
			foreach (var interfaz in NetworkInterface.GetAllNetworkInterfaces())
			{
				// Tunnel interfaces are skipped along with loopback, since their addresses are not
				// the ones another machine on the LAN would use.
				if (interfaz.OperationalStatus != OperationalStatus.Up
					|| interfaz.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
					continue;
				foreach (var dir in interfaz.GetIPProperties().UnicastAddresses)
				{
					if (dir.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(dir.Address)) continue;
					var texto = dir.Address.ToString();
					// 169.254.x.x addresses are self-assigned when DHCP fails and cannot be
					// reached from other machines.
					if (texto.StartsWith("169.254.")) continue;
					lista.Add(texto);
				}
			}
		}
		catch { }
		// A machine with several adapters on the same network can report one address more than
		// once.
		return lista.Distinct().ToList();
	}
}
