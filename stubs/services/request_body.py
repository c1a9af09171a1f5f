"""Request body reading shared by the service stand-ins (chroma.py, updates.py)."""


def read_request_body(handler):
    # Content-Length or chunked transfer encoding, as HTTP/1.1 clients may send either.
    if "chunked" in (handler.headers.get("Transfer-Encoding") or "").lower():
        raw = b""
        while True:
            size = int(handler.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while handler.rfile.readline().strip():
                    pass
                return raw
            raw += handler.rfile.read(size)
            handler.rfile.readline()
    length = int(handler.headers.get("Content-Length") or 0)
    return handler.rfile.read(length) if length > 0 else b""
