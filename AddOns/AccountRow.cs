using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Una cuenta de la tabla de la ventana (la usan el Manual y el de Bots).
    // Sin tipos de WPF: la tabla se entera de los cambios por PropertyChanged.
    public class AccountRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool isMaster, isSlave, isActive = true, topeAlLimite;
        private string grupo = "", topeTexto = "";
        private double ratio = 1, pnlTotal, pnlRealized, pnlFloating, accountTotal;
        private int dayOps, dayContracts;

        // Muestras del P&L total de esta sesión (para la gráfica), una por segundo como mucho.
        private readonly List<KeyValuePair<DateTime, double>> historial = new List<KeyValuePair<DateTime, double>>();
        private DateTime ultimaMuestra = DateTime.MinValue;

        public string Name { get; set; }

        public bool IsMaster { get { return isMaster; } set { Fijar(ref isMaster, value, "IsMaster"); } }
        public bool IsSlave { get { return isSlave; } set { Fijar(ref isSlave, value, "IsSlave"); } }
        public string Grupo { get { return grupo; } set { Fijar(ref grupo, value, "Grupo"); } }
        public double Ratio { get { return ratio; } set { Fijar(ref ratio, value, "Ratio"); } }
        public bool IsActive { get { return isActive; } set { Fijar(ref isActive, value, "IsActive"); } }

        public double PnlTotal { get { return pnlTotal; } set { Fijar(ref pnlTotal, value, "PnlTotal"); } }
        public double PnlRealized { get { return pnlRealized; } set { Fijar(ref pnlRealized, value, "PnlRealized"); } }
        public double PnlFloating { get { return pnlFloating; } set { Fijar(ref pnlFloating, value, "PnlFloating"); } }
        public double AccountTotal { get { return accountTotal; } set { Fijar(ref accountTotal, value, "AccountTotal"); } }

        public int DayOps { get { return dayOps; } set { Fijar(ref dayOps, value, "DayOps"); } }
        public int DayContracts { get { return dayContracts; } set { Fijar(ref dayContracts, value, "DayContracts"); } }
        // Solo para saber cuándo cambia el número de ejecuciones del día (no se muestra).
        public int LastExecCount { get; set; }

        public string TopeTexto { get { return topeTexto; } set { Fijar(ref topeTexto, value, "TopeTexto"); } }
        public bool TopeAlLimite { get { return topeAlLimite; } set { Fijar(ref topeAlLimite, value, "TopeAlLimite"); } }

        public IEnumerable<KeyValuePair<DateTime, double>> Historial { get { return historial; } }

        // Desmarca/marca el master avisando "IsMaster", para que la tabla lo repinte. No hace
        // bucle: Row_PropertyChanged solo desmarca a los demás cuando IsMaster queda en true.
        public void FijarMaster(bool v)
        {
            Fijar(ref isMaster, v, "IsMaster");
        }

        // Guarda una muestra del P&L; si la anterior es de hace menos de un segundo, no hace nada.
        public void RegistrarMuestra(double total)
        {
            DateTime ahora = DateTime.Now;
            if ((ahora - ultimaMuestra).TotalSeconds < 1) return;
            ultimaMuestra = ahora;
            historial.Add(new KeyValuePair<DateTime, double>(ahora, total));
        }

        private void Fijar<T>(ref T campo, T valor, string nombre)
        {
            if (EqualityComparer<T>.Default.Equals(campo, valor)) return;
            campo = valor;
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(nombre));
        }
    }
}
