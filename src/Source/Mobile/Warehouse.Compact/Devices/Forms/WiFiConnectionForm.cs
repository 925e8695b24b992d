/*
 * Connects to a Wi-Fi network described by a scanned Wi-Fi barcode taken from the session. The
 * text is split into key/value fields, shown to the user, and on Connect or Enter turned into a
 * network configuration that is added and enabled. Failures are shown in a message box and the
 * form stays open; success closes it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.Net.Wifi;
using Android.Widget;

using Alnotor.Barcoding;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact.Forms
{
    public class WiFiConnectionForm : Form
    {
        /// <summary>
        /// Parsed fields by key, such as S for the network name, T for security, P for the password
        /// and H for hidden.
        /// </summary>
        readonly Dictionary<string, string> network = new Dictionary<string, string>();

        public WiFiConnectionForm()
        {
            Text = LR.Get("Wi-Fi connection");
            // The session must hold a BarcodeData under "BarcodeData", or the cast and Parse fail
            // here.
            Parse(((BarcodeData)FormStack.Session["BarcodeData"]).Data);
            AddView(new TextView(Context) { Text = string.Format(LR.Get("Network: {0}"), Field("S")) });
            AddView(new TextView(Context) { Text = string.Format(LR.Get("Security: {0}"), Field("T") ?? "nopass") });
            var connect = new Button(Context) { Text = LR.Get("Connect") };
            connect.Click += (s, e) => Connect();
            AddView(connect);
            var cancel = new Button(Context) { Text = LR.Get("Cancel") };
            cancel.Click += (s, e) => Close();
            AddView(cancel);
        }

        public override bool ProcessEnter()
        {
            Connect();
            return true;
        }

        string Field(string key)
        {
            // Empty values count as missing, so "P:;" gives null just as no P field does.
            return network.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
        }

        /// <summary>
        /// The first five characters are skipped as the prefix without checking them. Example:
        /// "WIFI:S:My\;Net;T:WPA;P:a:b;;" gives S "My;Net", T "WPA" and P "a:b": a backslash keeps
        /// the next character literally, only the first colon of a field separates the key, and
        /// each semicolon ends a field.
        /// </summary>
        void Parse(string data)
        {
            var text = new StringBuilder();
            string key = null;
            for (var i = "WIFI:".Length; i < data.Length; i++)
            {
                var c = data[i];
                if (c == '\\' && i + 1 < data.Length)
                {
                    text.Append(data[++i]);
                }
                else if (c == ':' && key == null)
                {
                    key = text.ToString();
                    text.Clear();
                }
                else if (c == ';')
                {
                    // Text without a key, such as the empty field between a final ";;", is
                    // dropped.
                    if (key != null)
                    {
                        network[key] = text.ToString();
                    }
                    key = null;
                    text.Clear();
                }
                else
                {
                    text.Append(c);
                }
            }
        }

        void Connect()
        {
            try
            {
                var wifi = (WifiManager)Common.Context.GetSystemService(Android.Content.Context.WifiService);
                if (!wifi.IsWifiEnabled)
                {
                    wifi.SetWifiEnabled(true);
                }
                // WifiConfiguration expects SSIDs and ASCII keys wrapped in double quotes.
                var config = new WifiConfiguration { Ssid = Quote(Field("S")), HiddenSSID = Field("H") == "true" };
                var password = Field("P");
                // WEP keys go to the first key slot; other secured networks get a pre-shared key,
                // and an open network gets no key.
                if (Field("T") == "WEP")
                {
                    config.WepKeys[0] = Quote(password);
                }
                else if (password != null)
                {
                    config.PreSharedKey = Quote(password);
                }
                var id = wifi.AddNetwork(config);
                // AddNetwork returns -1 when the network cannot be added; passing true to
                // EnableNetwork also disables the other networks.
                if (id == -1 || !wifi.EnableNetwork(id, true))
                {
                    MessageBox.Show(LR.Get("Could not connect to the network. "), Text);
                    return;
                }
                wifi.Reconnect();
                Toast.MakeText(Context, string.Format(LR.Get("Connecting to {0}"), Field("S")), ToastLength.Short).Show();
                Close();
            }
            catch (Exception ex)
            {
                Log.Write("WiFiConnectionForm.Connect", ex);
                MessageBox.Show(LR.Get("Could not connect to the network. "), Text);
            }
        }

        static string Quote(string value)
        {
            return "\"" + value + "\"";
        }
    }
}
