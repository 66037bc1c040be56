/*
 * Describes the fields to import and copies their values from one object type to another by
 * reflection. ImportFieldCollection keys each field by its Name. ImportObjectCopier resolves
 * property metadata once, in its constructor, and reuses it on every Copy call. Copy writes only
 * the direct fields: those with an empty SaveName and a non-empty TableField.
 */
using Fennotor.Timereg.Data.UniT;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Fennotor.Timereg.Data.Imports
{
	public class ImportField
	{
		public string Name { get; set; }
		public string TableField { get; set; }
		public string SaveName { get; set; }
		public bool AllowNull { get; set; }
		public string ValidateQuery { get; set; }
	}

	/// <summary>
	/// Keyed by Name, so adding a second field with the same Name throws ArgumentException.
	/// </summary>
	public class ImportFieldCollection : KeyedCollection<string, ImportField>
	{
		protected override string GetKeyForItem(ImportField item)
		{
			return item.Name;
		}
	}

	/// <summary>
	/// Build one copier per field set and reuse it, since property lookup happens only in the
	/// constructor.
	/// </summary>
	internal class ImportObjectCopier<TSource, TDestination>
	{
		public List<ImportField> DirectFields { get; protected set; }
		public List<ImportField> SaveNameFields { get; protected set; }
		public Dictionary<ImportField, PropertyInfo> FieldToSourcePI { get; protected set; }
		public Dictionary<ImportField, PropertyInfo> FieldToDestinationPI { get; protected set; }

		public ImportObjectCopier(ImportFieldCollection importFields)
		{
			this.DirectFields = new List<ImportField>();
			this.SaveNameFields = new List<ImportField>();
			this.FieldToSourcePI = new Dictionary<ImportField, PropertyInfo>();
			this.FieldToDestinationPI = new Dictionary<ImportField, PropertyInfo>();
			foreach (ImportField field in importFields)
			{
				// GetProperty returns null when TSource has no public property of that name, and
				// the null is stored as it is; Copy skips such a field. A null TableField looks up
				// nothing.
				PropertyInfo sourcePI = typeof(TSource).GetProperty(field.Name);
				this.FieldToSourcePI.Add(field, sourcePI);
				this.FieldToDestinationPI.Add(field, field.TableField == null ? null : typeof(TDestination).GetProperty(field.TableField));
				// SaveName takes priority: a field with both SaveName and TableField goes only to
				// SaveNameFields, and a field with neither is in neither list. SaveName must be
				// non-null here, and TableField too when SaveName is empty.
				if (field.SaveName.Length > 0)
				{
					this.SaveNameFields.Add(field);
				}
				else if (field.TableField.Length > 0)
				{
					this.DirectFields.Add(field);
				}
			}
		}

		/// <summary>
		/// Copies only DirectFields, reading the source property named Name and writing the
		/// destination property named TableField; SaveNameFields are not written here, nor a field
		/// that either type lacks.
		/// </summary>
		public void Copy(TSource source, TDestination destination)
		{
			foreach (ImportField field in this.DirectFields)
			{
				PropertyInfo sourcePI = this.FieldToSourcePI[field];
				PropertyInfo destinationPI = this.FieldToDestinationPI[field];
				if (sourcePI == null || destinationPI == null)
					continue;
				destinationPI.SetValue(destination, sourcePI.GetValue(source, null), null);
			}
		}
	}
}
