/*
 * Three enumerations with implicit values counting from zero, so reordering members changes their
 * numbers.
 */
namespace RewizorSerwis.Model {
    public enum ProgramInsert {
        RewizorGT,
        RewizorNexo,
        Navireo
    };
    public enum LiniaProgramu {
        GtNavireo,
        Nexo
    };
    public enum WersjaBilansu {
        Standardowy,
        Mikro,
        Male
    };
}
