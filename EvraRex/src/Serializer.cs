/*
 * Converts objects to and from bytes with BinaryFormatter and moves those bytes between memory
 * streams and files. readFromSerializedFile loads a whole file into a MemoryStream and hands it to
 * deserializeBinary, while serializeBinary builds a stream that writeSerializedObjToFile copies to
 * disk. Write failures are logged and reported as a null return, but read failures reach the
 * caller.
 */
using System;
  using System.IO;
  using System.Runtime.Serialization.Formatters.Binary;

  namespace EvraRex
  {
    public class Serializer
    {  //FUNCTIONS FOR SERIALIZING AND DESERIALIZING ARBITRARY OBJECTS
       private static Logger logger = new Logger("Serializer");

       static public object readFromSerializedFile (String pFile)
       {
          FileStream aFileStream = null;
          BinaryReader aBinReader = null;
          MemoryStream aMemStream = null;
    
          try
          {
             aFileStream = new FileStream(pFile, FileMode.Open);
             aBinReader = new BinaryReader(aFileStream);
             // Buffers the entire file in memory before deserializing.
             aMemStream = new MemoryStream(aBinReader.ReadBytes((int) aFileStream.Length));
             return deserializeBinary(aMemStream);
          }
          finally
          {
             // Closing the reader also closes the underlying file stream.
             if (aBinReader != null)
                aBinReader.Close();
             if (aMemStream != null)
                aMemStream.Close();
          }             
       }
    
       static public String writeSerializedObjToFile (MemoryStream pMemStream, String pFilename)
       {
          FileStream aFileStream = null;
    
          try
          {
             aFileStream = new FileStream(pFilename, FileMode.Create);
             // WriteTo copies the whole buffer whatever the current Position, so serializeBinary's
             // output needs no rewind here.
             pMemStream.WriteTo(aFileStream);
          }
          catch (Exception e)
          {
             logger.error("Cannot write " + pFilename, e);
             // A null return tells the caller the write failed.
             pFilename = null;
          }
          finally
          {
             if (aFileStream != null)
                aFileStream.Close();
          }
          return pFilename;
       }
       
       public static MemoryStream serializeBinary(object request)
       {
          BinaryFormatter formatter = new BinaryFormatter();
          MemoryStream memStream = new MemoryStream();
          formatter.Serialize(memStream, request);

          // Position is left at the end of the written data.
          return memStream;
       }

       public static object deserializeBinary(MemoryStream memStream)
       {
          // Rewinds so a stream just filled by serializeBinary is read from its start.
          memStream.Position = 0;
          BinaryFormatter formatter = new BinaryFormatter();
          return formatter.Deserialize(memStream);
       }
    }
  }
