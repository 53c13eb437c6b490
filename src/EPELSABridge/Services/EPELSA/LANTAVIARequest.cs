/*
 * Wraps a Nancy request and parses it once, when it is built. For GET, two bridge_header query
 * values go into header, and data and array_data start empty. For any other verb the body is read
 * as JSON: first as an object into data, and if that throws, as an array into array_data. The
 * getters return these fields as they are, so callers must handle null for the parts that were not
 * filled.
 */
using Nancy;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace EPELSABridge.Services.EPELSA
{
	public class LANTAVIARequest
	{
        private Request request = null;
        private Hashtable header = null;
        private Hashtable data = null;
        private List<Hashtable> array_data = null;
        
		/// <summary>
		/// Parsing happens in the constructor, so a body that cannot be read as JSON makes
		/// construction itself throw.
		/// </summary>
		public LANTAVIARequest( Request request)
		{
            this.request = request;
            parse();
		}

        private void parse()
        {
            if (request.Method == "GET")
            {
                header = new Hashtable();
                header["key"] = (request.Query)["bridge_header[key]"];
                header["company"] = (request.Query)["bridge_header[company]"];

                data = new Hashtable();
                array_data = new List<Hashtable>();
            }
            else
            {
                // On this branch header stays null, and whichever of data or array_data is not
                // filled also stays null.
                string jsonString = request.getData();

                try
                {
                    data = JsonConvert.DeserializeObject<Hashtable>(jsonString);
                }
                catch (Exception)
                {
                    // If the array form also fails, this exception leaves the constructor
                    // uncaught.
                    array_data = JsonConvert.DeserializeObject<List<Hashtable>>(jsonString);
                }
            }
        }

        public Hashtable getHeader()
        {
            return header;
        }

        public Hashtable getData()
        {
            return data;
        }

        public List<Hashtable> getArrayData()
        {
            return array_data;
        }

        public Request getNancyRequest()
        {
            return request;
        }

        
	}
}
