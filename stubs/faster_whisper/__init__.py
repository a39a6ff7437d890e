"""Stand-in for faster-whisper: download_model, the one member the installer calls.

The Hugging Face hub can't be reached here, so the model's folder is laid out in the
Hugging Face cache under the name the installer expects, and its path is returned."""
import os


def download_model(groesse):
    ordner = os.path.join(os.path.expanduser("~"), ".cache", "huggingface", "hub",
                          "models--Systran--faster-whisper-" + groesse, "snapshots", "stand-in")
    os.makedirs(ordner, exist_ok=True)
    with open(os.path.join(ordner, "model.bin"), "w") as datei:
        datei.write("stand-in for the " + groesse + " model\n")
    return ordner
