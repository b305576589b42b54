namespace CityDrive
{
    /// <summary>
    /// Camera modes as SetMode takes them: Disabled is the overview camera.
    /// </summary>
    public static class Mode
    {
        public const ushort Disabled = 0;
    }
}
