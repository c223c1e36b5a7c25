/*
 * Writes and reads save slots and the common file as Unity coroutines. Saving turns the data into
 * JSON with JsonUtility, encodes it as UTF-8, passes it through Carving.Utility.Encryption and
 * writes the file. Loading reverses each step, then checks the markers with CheckProof, runs the
 * load script and pushes the bags into CommonObjects. Each step has its own try block and the
 * coroutine yields a frame between steps. On failure it sets error and stops, so callers run the
 * coroutine to its end and then read error.
 */
using System.Collections;
using UnityEngine;
using System.IO;
using System;
using System.Text;
using Carving;

namespace RogueLive.Save {
    public class SaveManager {
        /// <summary>
        /// None means the last operation completed. NoFile comes only from loading a missing file,
        /// Illegal covers conversion, decryption and marker failures, and FailedWrite and
        /// FailedRead cover file access.
        /// </summary>
        public enum Error {
            None,
            NoFile,
            Illegal,
            FailedWrite,
            FailedRead
        }

        /// <summary>
        /// These two values feed every Encryption and Decryption call here, so changing either one
        /// means existing files no longer decrypt to the bytes that were written.
        /// </summary>
        private static readonly string passward = "SAVE_PASSWORD_PLACEHOLDER";
        private static readonly string salt = "SAVE_SALT_PLACEHOLDER";
        private static readonly string commonFile = Path.Combine(Application.persistentDataPath, "common.dat");
        /// <summary>
        /// Format for slot files: slot 7 gives save007.dat, and slot 1234 gives save1234.dat, since
        /// d3 only pads with zeros.
        /// </summary>
        private static readonly string saveFile = Path.Combine(Application.persistentDataPath, "save{0:d3}.dat");

        public SaveManager() {
            commonData = new CommonData();
            saveData = new SaveData();
        }

        public CommonData commonData { get; private set; }
        public SaveData saveData { get; private set; }
        public Error error { get; private set; }

        public IEnumerator Save(int slot) {
            // error is reset first, so it reflects only this call.
            error = Error.None;
            string path = string.Format(saveFile, slot);

            string json = null;
            try {
                json = JsonUtility.ToJson(saveData);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            byte[] bytes = null;
            try {
                bytes = Encoding.UTF8.GetBytes(json);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            byte[] encBytes = null;
            try {
                encBytes = Carving.Utility.Encryption(bytes, passward, salt);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            try {
                // FileMode.Create replaces any existing file for this slot.
                using (FileStream f = new FileStream(path, FileMode.Create, FileAccess.Write)) {
                    f.Write(encBytes, 0, encBytes.Length);
                }
            } catch (Exception) {
                error = Error.FailedWrite;
                yield break;
            }
            yield return null;
        }

        public IEnumerator SaveCommon() {
            // Same pipeline as Save, applied to commonData and the fixed common file.
            error = Error.None;

            string json = null;
            try {
                json = JsonUtility.ToJson(commonData);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            byte[] bytes = null;
            try {
                bytes = Encoding.UTF8.GetBytes(json);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            byte[] encBytes = null;
            try {
                encBytes = Carving.Utility.Encryption(bytes, passward, salt);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            try {
                using (FileStream f = new FileStream(commonFile, FileMode.Create, FileAccess.Write)) {
                    f.Write(encBytes, 0, encBytes.Length);
                }
            } catch (Exception) {
                error = Error.FailedWrite;
                yield break;
            }
            yield return null;
        }


        public IEnumerator Load(int slot) {
            error = Error.None;
            string path = string.Format(saveFile, slot);

            byte[] bytes = null;
            try {
                // A missing file is reported as NoFile; any other problem opening or reading it is
                // reported as FailedRead.
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                    bytes = new byte[f.Length];
                    f.Read(bytes, 0, bytes.Length);
                }
            } catch (FileNotFoundException) {
                error = Error.NoFile;
                yield break;
            } catch (Exception) {
                error = Error.FailedRead;
                yield break;
            }
            yield return null;
            byte[] decBytes = null;
            try {
                decBytes = Carving.Utility.Decryption(bytes, passward, salt);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            string json = null;
            try {
                json = Encoding.UTF8.GetString(decBytes);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            try {
                // saveData is replaced only if FromJson succeeds. If CheckProof then fails, the
                // rejected data stays in saveData.
                saveData = JsonUtility.FromJson<SaveData>(json);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            if (!saveData.CheckProof()) {
                error = Error.Illegal;
                yield break;
            }
            // simpleName is derived from the rich-text name on every load.
            saveData.player.simpleName = Utility.RichTextToSimpleOnelineText(saveData.player.name);
            // The load script may remove entries from saveData before the bags reach
            // CommonObjects, so DeserializeBag has to stay after it.
            yield return SaveScript.Load(saveData);
            saveData.DeserializeBag();
        }

        public IEnumerator LoadCommonFile() {
            error = Error.None;

            byte[] bytes = null;
            try {
                using (FileStream f = new FileStream(commonFile, FileMode.Open, FileAccess.Read)) {
                    bytes = new byte[f.Length];
                    f.Read(bytes, 0, bytes.Length);
                }
            } catch (FileNotFoundException) {
                error = Error.NoFile;
                yield break;
            } catch (Exception) {
                error = Error.FailedRead;
                yield break;
            }
            yield return null;
            byte[] decBytes = null;
            try {
                decBytes = Carving.Utility.Decryption(bytes, passward, salt);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            string json = null;
            try {
                json = Encoding.UTF8.GetString(decBytes);
            } catch (Exception) {
                error = Error.Illegal;
                yield break;
            }
            yield return null;
            try {
                // This last step has no trailing yield; on failure error becomes Illegal and the
                // previous commonData is kept.
                commonData = JsonUtility.FromJson<CommonData>(json);
            } catch (Exception) {
                error = Error.Illegal;
            }
        }

        public bool Delete(int slot) {
            try {
                string path = string.Format(saveFile, slot);
                // File.Delete does not throw for a missing file, so an empty slot returns true.
                // False means an exception was raised, for example for a denied or invalid path.
                File.Delete(path);
            } catch(Exception) {
                return false;
            }
            return true;
        }
        
        public bool DeleteCommon() {
            try {
                File.Delete(commonFile);
            } catch (Exception) {
                return false;
            }
            return true;
        }

        public void Reset() {
            // Only the slot data is replaced; commonData is kept.
            saveData = new SaveData();
        }

        public void Serialize(int newMapID) {
            // saveData is filled first so commonData.Serialize reads the updated slot data.
            saveData.Serialize(newMapID);
            commonData.Serialize(saveData);
        }

        public void Deserialize() {
            saveData.Deserialize();
            // Also applies the shadow type stored in commonData.
            Utility.SetShadow(commonData.settings.shadowType);
        }
    }
}
