using System.Windows;
using PelriVik.Windows.App.Intake.Estado.Pipeline;
using PelriVik.Windows.App.Views.Inventario;
using PelriVik.Windows.App.Views.Riesgo;
using PelriVik.Windows.App.Views.Tablero;

namespace PelriVik.Windows.App.Controls;
