/*
 * Groups the changeable parameters, the constant parameters and an elastic-logging flag into one
 * object.
 */
using System.IO.Ports;
using System.Xml.Serialization;

namespace KKMLib
{
	public class ParametersConfig
	{
		public ParametersObject ChangedParameters { get; set; }
		public ConstantParametersObject ConstantParameters { get; set; }

		public bool LoggerElastic { get; set; }
	}
}
