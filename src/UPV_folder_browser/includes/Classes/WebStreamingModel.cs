/*
 * Plain property holders with no logic. A WebStreamingModels list holds instances, each pairing a
 * model description with an instance id and an availability flag.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace UPV_folder_browser.includes.Classes
{
    public class WebStreamingModels
    {
        public IList<WebStreamingInstance> models { get; set; }
    }

    public class WebStreamingInstance
    {
        public WebStreamingModel model { get; set; }
        public string upvInstanceId { get; set; }
        public bool available { get; set; }
    }

    public class WebStreamingModel
    {
        public string name { get; set; }
        public string path { get; set; }
        public int instancesCount { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Nullable, so an instance can carry no modification time.
        /// </summary>
        public DateTime? lastModificationTimeUtc { get; set; }
    }
}
