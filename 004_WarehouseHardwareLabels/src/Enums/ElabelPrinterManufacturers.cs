/*
 * An enumeration-like class for label printer manufacturers. Each instance carries an integer
 * index, an enum-style name and a manufacturer name, and subclasses set the supported models. The
 * static properties build a new subclass instance on every get, so identity comes from Equals and
 * GetHashCode, and both rest on the index alone. GetValues builds one array of the three
 * manufacturers on its first call and caches it. TryParse searches that array by the enum-style
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Warehouse.Hardware.Labels.Printers.Manufacturers;

namespace Warehouse.Hardware.Labels.Enums
{
    public abstract class ElabelPrinterManufacturers
    {
        /// <summary>
        /// Subclass constructors pass the index, which must be unique among manufacturers because
        /// equality and hashing use nothing else.
        /// </summary>
        protected ElabelPrinterManufacturers(int enumIndex, string enumName, string manufacturerName)
        {
            index = enumIndex;
            name = enumName;
            ManufacturerName = manufacturerName;
        }

        #region Properties
        private readonly int index;
        private readonly string name;
        public string ManufacturerName { get; private set; }
        /// <summary>
        /// Stays null unless a subclass assigns it.
        /// </summary>
        public IEnumerable<ELabelPrinters> SupportedModels { get; protected set; }
        #endregion

        #region Methods - Public
        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// A string matches either the enum-style name or ManufacturerName, and an int matches the
        /// index. Null and any other type fall through to object.Equals, which returns false for
        /// null.
        /// </summary>
        public override bool Equals(object obj)
        {
            switch (obj)
            {
                case null:
                    break;
                case ElabelPrinterManufacturers enumeration:
                    return this.index == enumeration.index;
                case string name:
                    return this.name == name || this.ManufacturerName == name;
                case int index:
                    return this.index == index;
                default:
                    break;
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Consistent with Equals between instances: equal indexes give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return index;
        }
        #endregion

        #region Methods - Static
        /// <summary>
        /// Only the enum-style name is compared, not ManufacturerName; null is returned when
        /// nothing matches.
        /// </summary>
        public static ElabelPrinterManufacturers TryParse(string name)
        {
            return GetValues().FirstOrDefault(elem => elem.name == name);
        }

        static ElabelPrinterManufacturers[] values;
        public static IEnumerable<ElabelPrinterManufacturers> GetValues()
        {
            // The array is filled on the first call, and later calls return the same cached
            // instances.
            if (values == null)
            {
                values = new ElabelPrinterManufacturers[]
                {
                    Telbebex,
                    Xprinter,
                    Gainscha
                };
            }
            return values;
        }
        #endregion

        #region Manufacturers
        /// <summary>
        /// Each get returns a new instance, so compare with Equals; == on this class compares
        /// references.
        /// </summary>
        public static ElabelPrinterManufacturers Telbebex { get { return new Printers.Manufacturers.Telbebex(0); } }
        public static ElabelPrinterManufacturers Xprinter { get { return new Printers.Manufacturers.XPrinter(1); } }
        public static ElabelPrinterManufacturers Gainscha { get { return new Printers.Manufacturers.Gainscha(2); } }
        #endregion
    }
}
