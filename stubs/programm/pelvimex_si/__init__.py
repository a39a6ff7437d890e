"""Stand-in for the PelviMex speech recognition program, which this repository doesn't hold."""
