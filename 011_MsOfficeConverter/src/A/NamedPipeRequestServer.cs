namespace A {
    /// <summary>
    /// Serves one client at a time over a message-mode pipe and answers each request through the
    /// handler.
    /// </summary>
    internal class NamedPipeRequestServer : PipeMessage {
        private readonly MsOfficeConverter.IRequestHandler handler;
        private System.IO.Pipes.NamedPipeServerStream pipe;
        private string pipeName;
        public NamedPipeRequestServer(MsOfficeConverter.IRequestHandler handler) {
            if (handler == null) {
                throw new System.ArgumentNullException(MD.B(20110));
            }

            this.handler = handler;
        }

        //Waits for a client on a named pipe and sends responses to its requests
        public void Run(string name) {
            // Drops any earlier pipe so each run starts on a fresh one.
            this.CloseConnection();
            if (!this.Connect(name)) {
                throw new System.Exception(MD.B(19953));
            }

            while (this.IsConnected) {
                string request;
                if (this.ReadMessage(out request)) {
                    string response;
                    try {
                        // A handler exception becomes the response text, so the client always gets
                        // a reply and the loop keeps serving.
                        response = this.handler.Handle(request);
                    } catch (System.Exception ex) {
                        response = ex.Message;
                    }

                    this.WriteMessage(response);
                }
            }
        }

        //Creates a named pipe with given name and waits for a client connection
        public bool Connect(string name) {
            if (string.IsNullOrEmpty(name)) {
                throw new System.ArgumentException(MD.B(20048), MD.B(20093));
            }

            this.CloseConnection();
            try {
                // With maxNumberOfServerInstances at 1, a second server on the same name fails
                // while this one exists, and Connect then returns false.
                this.pipe = new System.IO.Pipes.NamedPipeServerStream(name, System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Message);
                this.Stream = this.pipe;
                this.SetupBuffers();
                this.pipeName = name;
            } catch (System.Exception) {
                return false;
            }

            try {
                // Blocks until a client connects; the client opened in CloseConnection ends this
                // wait.
                this.pipe.WaitForConnection();
            } catch (System.Exception) {
                return false;
            }

            return this.pipe != null;
        }

        //Disconnects the client from the named pipe
        public void Disconnect() {
            try {
                if (this.pipe != null) {
                    // Errors, such as no client being connected, are ignored.
                    this.pipe.Disconnect();
                }
            } catch (System.Exception) {
            }
        }

        //Closes the named pipe connection and releases the managed resources
        public override void CloseConnection() {
            this.Disconnect();
            if (this.pipe != null) {
                this.pipe.Close();
                this.pipe.Dispose();
                this.pipe = null;
            }

            if (string.IsNullOrEmpty(this.pipeName)) {
                return;
            }

            // Create a final connection to unblock any potential thread waiting on the closed stream
            try {
                using (System.IO.Pipes.NamedPipeClientStream client = new System.IO.Pipes.NamedPipeClientStream(this.pipeName)) {
                    // Uses a 100 ms timeout, and errors are ignored because no server may be
                    // listening. pipeName is cleared afterwards, so this runs once per Connect.
                    client.Connect(100);
                }
            } catch (System.Exception) {
            }

            this.pipeName = null;
        }
    }
}
