"""Stand-in for the PelviMex speech recognition program: it only says what it is."""
print("PelviMex Spracherkennung SI 2026: Platzhalter, nicht das echte Programm.")
