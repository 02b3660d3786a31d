using System.Windows;

namespace PelriVik.Windows.App.Controls;
