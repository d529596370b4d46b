// Stand-in for the ReShade framework header DrawText.fxh (stubs/remote).
