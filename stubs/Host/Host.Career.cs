// The stand-in host's Career game: the game mode, the editor building entered and the levels
// of the space-centre buildings, as the game holds them (HighLogic.CurrentGame,
// EditorDriver.editorFacility, ScenarioUpgradeableFacilities).
namespace StandIn
{
    public static partial class Host
    {
        /// <summary>
        /// A Career game with the VAB and the SPH at these levels (1 for the first, 3 for the
        /// last). Reset starts a Sandbox game.
        /// </summary>
        public static void Career(int vabLevel, int sphLevel)
        {
            HighLogic.CurrentGame = new Game(Game.Modes.CAREER);
            ScenarioUpgradeableFacilities.levels[SpaceCenterFacility.VehicleAssemblyBuilding] = vabLevel - 1;
            ScenarioUpgradeableFacilities.levels[SpaceCenterFacility.SpaceplaneHangar] = sphLevel - 1;
        }

        /// <summary>The editor building the next LoadScene(EDITOR) enters: VAB or SPH.</summary>
        public static EditorFacility Building
        {
            get { return EditorDriver.editorFacility; }
            set { EditorDriver.editorFacility = value; }
        }
    }
}
