/*
 * Declares delegate types for fetching a list of string pairs, reading a byte-valued view mode and
 * passing on a command string.
 */
using System;
using System.Collections.Generic;

namespace mibelia
{
    public delegate List<Tuple<string, string>> getAnswersDelegate();
    public delegate Byte getViewModeDelegate();
    public delegate void processCommandDelegate(string command);
}
