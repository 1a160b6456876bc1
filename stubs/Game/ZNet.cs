// Stand-in for the host game's own classes.
public class ZNet { }
