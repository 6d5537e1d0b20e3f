/*
 * Declares a callback type with no parameters and no return value.
 */
namespace KKMLib;

public delegate void EventUpdateCheckKKMLib();
