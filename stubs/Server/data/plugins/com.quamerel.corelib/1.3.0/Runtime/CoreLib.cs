// Core Lib 1.3.0
