/*
 * Shows a combo box of port entries supplied by the caller and returns the chosen port name. The
 * caller fills PortNames before showing the window.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix
{
    public partial class WinPortList : Window
    {
        public string[] PortNames { get; set; }
        public string PortName { get; set; }
        public WinPortList()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cmbPort.ItemsSource = PortNames;
            // PortNames must be set before the window loads, because a null array fails at this
            // line.
            if(PortNames.Length > 0)
            {
                cmbPort.SelectedIndex = 0;
            }
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            // The name is the text before the first '-', so "COM3 - USB Serial" gives "COM3".
            string[] names = cmbPort.Text.Split(new char[] { '-' });
            PortName = names[0].Trim();
            this.DialogResult = true;
            this.Close();
        }
    }
}
