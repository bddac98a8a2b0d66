/*
 * Holds one cell's charge, voltage and discharge flag for data binding. Each setter raises
 * PropertyChanged only when the new value differs from the stored one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WF5220_InstrumentPanel
{
    public class BatteryCell : INotifyPropertyChanged
    {
        private double _charge;
        private double _voltage;
        private bool _isDischargeEnabled;

        public double Charge
        {
            get => _charge;
            set
            {
                // Doubles are compared exactly, so any difference raises a notification. NaN never
                // equals itself, so assigning NaN raises every time.
                if (_charge != value)
                {
                    _charge = value;
                    OnPropertyChanged(nameof(Charge));
                }
            }
        }

        public double Voltage
        { 
            get => _voltage; 
            set 
            { 
                if (_voltage != value)
                {
                    _voltage = value;
                    OnPropertyChanged(nameof(Voltage));
                }
            }
        }
        public bool IsDischargeEnabled 
        { 
            get => _isDischargeEnabled; 
            set 
            { 
                if (_isDischargeEnabled != value)
                {
                    _isDischargeEnabled = value; 
                    OnPropertyChanged(nameof(IsDischargeEnabled));
                }
            }
        }

        /// <summary>
        /// Sends the state reported by the device through the property setter, so bound views are
        /// notified only when the flag actually changes.
        /// </summary>
        public void UpdateDischargeFromDevice(bool enabled)
        {
            IsDischargeEnabled = enabled;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The properties pass nameof explicitly, so the CallerMemberName default is not relied on
        /// here.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
