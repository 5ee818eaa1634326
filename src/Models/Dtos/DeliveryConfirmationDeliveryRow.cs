/*
 * Flattens one delivery part and its delivery into display values for a confirmation row; it reads
 * Variety, Quality, Modifiers and Buckets, so these must be loaded.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Elwig.Models.Entities;

namespace Elwig.Models.Dtos {

    public class DeliveryConfirmationDeliveryRow {
        public DateOnly Date;
        public string LsNr;
        public int DPNr;
        public string Variety;
        public string Attribute;
        public string Cultivation;
        public string QualityLevel;
        public string QualId;
        public bool IsDepreciated;
        public (double Oe, double Kmw) Gradation;
        public string[] Modifiers;
        public int Weight;
        public bool IsNetWeight;
        public (string BucketId, int Weight)[] Buckets;

        public DeliveryConfirmationDeliveryRow(DeliveryPart p) {
            var d = p.Delivery;

            Date = d.Date;
            LsNr = d.LsNr;
            DPNr = p.DPNr;
            Variety = p.Variety.Name;
            Attribute = p.Attribute?.Name;
            Cultivation = p.Cultivation?.Name;
            QualityLevel = p.Quality.Name;
            QualId = p.Quality.QualId;
            // Compares against the part's own QualId.
            IsDepreciated = p.QualId == "WEI";
            Gradation = (p.Oe, p.Kmw);
            Modifiers = p.Modifiers.Select(m => m.Name).ToArray();
            Weight = p.Weight;
            IsNetWeight = p.IsNetWeight;

            // Buckets with zero or negative value are dropped and the rest listed by descending
            // BktNr. Discriminator "_" is labelled "ungeb."; any other gets "geb. " plus sort id
            // and discriminator, e.g. SortId "GV" with "A" gives "geb. GVA".
            Buckets = p.Buckets.Where(b => b.Value > 0).OrderByDescending(b => b.BktNr)
                .Select(b => (b.Discr == "_" ? "ungeb." : "geb. " + p.SortId + b.Discr, b.Value))
                .ToArray();
        }
    }

}
