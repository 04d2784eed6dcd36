Stand-in streamed package of the example application Paint (the offline player stand-in does not read it).
