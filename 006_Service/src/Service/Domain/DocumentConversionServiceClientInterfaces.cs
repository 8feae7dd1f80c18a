/*
 * Declares DataTypes, a plain enum whose zero default is None.
 */
using System;
using MiveNia;
using Service.Domain;

namespace Service.Domain
{
	public enum DataTypes
	{
		None,
		Number,
		Integer,
		String,
		Boolean,
		Date,
		DateTime,
		Object
	}
}
