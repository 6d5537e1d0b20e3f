/*
 * Declares a callback type that takes one ParametersObject and returns nothing.
 */
namespace KKMLib;

public delegate void EventSaveParametersKKMLib(ParametersObject a_parameters);
