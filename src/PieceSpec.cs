/*
 * Builds one piece's settings from a parsed JSON object. Kind falls back to "server", a missing
 * port reads as 0, and missing image and stop command lists become empty lists, so Control can
 * check StopCommand.Count without a null test.
 */
using System.Collections.Generic;

namespace RalneTec
{
    // One piece as read from the settings.
    internal class PieceSpec
    {
        public string Id, Label, Kind, Task, Service, PageSetting, Python, Code, StopFile;
        public int Port;
        public List<string> Exes, StopCommand;
        public Dictionary<string, object> StopEnv;

        public static PieceSpec From(Dictionary<string, object> m)
        {
            object stopEnv;
            // StopEnv is kept only when the value is a JSON object; anything else leaves it null,
            // which Control treats as no extra environment.
            m.TryGetValue("stopEnv", out stopEnv);
            return new PieceSpec
            {
                Id = Json.Text(m, "id"),
                Label = Json.Text(m, "label"),
                Kind = Json.Text(m, "kind", "server"),
                Python = Json.Text(m, "python"),
                Code = Json.Text(m, "code"),
                StopFile = Json.Text(m, "stopFile"),
                Task = Json.Text(m, "task"),
                Service = Json.Text(m, "service"),
                PageSetting = Json.Text(m, "pageSetting"),
                Port = (int)Json.Number(m, "port"),
                Exes = Json.Strings(m, "exes"),
                StopCommand = Json.Strings(m, "stopCommand"),
                StopEnv = stopEnv as Dictionary<string, object>,
            };
        }
    }
}
