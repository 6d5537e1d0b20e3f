/*
 * Declares a callback type that takes one text string and returns nothing.
 */
namespace KKMLib;

public delegate void EventShowNotifyKKMLib(string a_text);
