/*
 * Declares the three values Pendiente, Actual and Hecho of EstadoEtapa.
 */
using System.Windows;

namespace PelriVik.Windows.App.Controls;

public enum EstadoEtapa { Pendiente, Actual, Hecho }
