/*
 * Holds one error kind and its description, which BaseLanguage.Report passes to ErrorOccurred
 * subscribers.
 */
using System;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Resources.Models;

namespace Warehouse.Hardware.Labels.Models
{
	internal struct ErrorModel : IError
	{
		public ErrorModel(Enums.EErrorTypes type, String description)
		{
			this.Type = type;
			this.Description = description;
		}

		public Enums.EErrorTypes Type { get; private set; }
		public String Description { get; private set; }

	}
}
