namespace MelvoVel.UniversalEnumEditor {
    public enum Vehicles
    {
        None = 0,
        /// <summary>
        /// Values are implicit, so inserting a member renumbers every later one.
        /// </summary>
        Cars,
        MotorCycles,
        Trucks,
        Buses,

        //Create All in this list after the others have been added
        All
    }
}
