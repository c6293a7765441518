/*
 * Shapes of the layer endpoint's JSON reply: database name, user id, and each configured layer's
 * name with its entity type id.
 */
using System.Collections.Generic;

namespace Beehive
{
    public class LayerResponse
    {
        public string DbName { get; set; }
        public int UserId { get; set; }
        public List<LayerItem> Layers { get; set; }
    }
    public class LayerItem
    {
        public string LayerName { get; set; }
        public int EntityTypeId { get; set; }
    }
}
