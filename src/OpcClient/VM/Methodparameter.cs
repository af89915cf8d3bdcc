/*
 * Turns a method's argument description text into editable parameter objects that each carry a
 * name, a .NET type and a value. Parse cuts the text into "{...}" entries, and each entry's
 * constructor reads a name and a numeric type code separated by '|'. The datatype and Value
 * setters keep the value converted to the current type, and both show "Invalid input" instead of
 * throwing when a conversion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace OPCClient.VM
{
    class MethodparameterContainer
    {
        /// <summary>
        /// Each array stays null until the matching argument list has been parsed.
        /// </summary>
        public Methodparameter[] Input { get; set; }
        public Methodparameter[] Output { get; set; }
    }
    class Methodparameter : ViewModelBase
    {
        Type _datatype;
        object _Value;
        public string Name { get; set; }

        public List<Type> dataTypes { get; set; }
        public Type datatype
        {
            get { return _datatype; }
            set
            {
                try
                {
                    // Setting the same type again does nothing.
                    if (_datatype == value) return;

                    if (_Value != null)
                    {
                        // The value is converted before the new type is stored, so a failed
                        // conversion leaves both the old type and the old value in place.
                        _Value = Convert.ChangeType(_Value, value);
                    }
                    _datatype = value;
                }
                catch (Exception)
                {
                    MessageBox.Show("Invalid input");
                }
            }
        }

        public bool bShowTypeSelection { get; set; }

        public object Value
        {
            get
            {
                return _Value;
            }
            set
            {
                try
                {
                    // With no type set, any assignment is ignored. The != here compares object
                    // references, so a newly boxed number always counts as a change.
                    if (_datatype != null && (_Value != value || value.GetType() != _datatype))
                    {
                        if (value.ToString().StartsWith("0x"))
                        {
                            // Text with a "0x" prefix is read as hexadecimal first, so "0x1F"
                            // becomes 31 and is then converted to the parameter's type.
                            value = Convert.ToUInt32(value.ToString(), 16);
                        }
                        _Value = Convert.ChangeType(value, _datatype);

                        OnPropertyChanged(nameof(Value));
                    }

                }
                catch (Exception)
                {
                    MessageBox.Show("Invalid input");
                }
            }
        }

        public Methodparameter(string item)
        {
            // The entry needs at least one '|'; the part before it is the name and the part after
            // it holds the type code.
            var sp = item.Split('|');
            Name = sp[0];
            datatype = GetDataType(sp[1]);
            // Converts zero to the chosen type, so a string parameter starts as "0"; with no type
            // it stays null.
            Value = 0;
            List<Type> l = new List<Type>();
            l.Add(typeof(float));
            l.Add(typeof(Int16));
            l.Add(typeof(UInt16));
            l.Add(typeof(uint));
            l.Add(typeof(string));
            l.Add(typeof(bool));
            l.Add(typeof(byte));

            dataTypes = l;
        }

        Type GetDataType(string v)
        {
            // Only the text after the first '=' is parsed, or the whole text when there is none.
            // Codes 2 and 3 both give byte, and any code not listed gives null.
            v = v.Substring(v.IndexOf('=') + 1);
            switch (int.Parse(v))
            {
                case 1: return typeof(Int16);
                case 2: return typeof(byte);
                case 3: return typeof(byte);
                case 5: return typeof(UInt16);
                case 24:

                    bShowTypeSelection = true;
                    return typeof(string);
                default:
                    break;
            }
            return null;
        }

        public static Methodparameter[] Parse(string input)
        {
            List<Methodparameter> tl = new List<Methodparameter>();
            // For "{a|t=5}{b|t=1}" the pieces are "{a|t=5}", "{b|t=1}" and "", and only the pieces
            // that contain '{' become parameters.
            var sp = input.Split('}');
            foreach (var item in sp)
            {
                if (item.Contains('{'))
                {
                    tl.Add(new Methodparameter(item.Substring(item.LastIndexOf('{') + 1)));
                }
            }
            return tl.ToArray();
        }

        internal static Methodparameter[] Parse(Opc.Ua.VariantCollection results)
        {
            foreach (var item in results)
            {

            }
            return null;
        }
    }

    public class MyDataType
    {
        public string name { get; set; }
        public Type type { get; set; }
        public MyDataType(Type t)
        {
            type = t;
            // Uses the full type name, so float shows as "System.Single".
            name = t.ToString();
        }
    }
}
