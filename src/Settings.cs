using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obdara
{
    static class Settings
    {
        public static void Load() { }
        public static void Save() { }
        public static string Get(string key, string def = null) => def;
        public static bool GetBool(string key, bool def) => def;
        public static int GetInt(string key, int def) => def;
        public static void Set(string key, object value) { }
    }
}
